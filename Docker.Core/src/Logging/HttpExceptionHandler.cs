/*
 * Carries .NET exceptions across HTTP, with an Accept-Exception header as the marker: requests add
 * it to ask for one, the server sends a binary-serialised exception and tags its response with it,
 * and the client reads the exception back. Reading goes through a binder that admits only
 * exception types and a fixed set of simple value types.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace Docker.Core.Logging
{
    public class HttpExceptionHandler
    {
        private const string AcceptExceptionHeaderName = "Accept-Exception";

        public static void AcceptException(HttpHeaders headers)
        {
            // The value is empty because HasException checks only that the header is present; the
            // same call also sets the User-Agent.
            headers.Add(AcceptExceptionHeaderName, "");
            headers.Add("User-Agent", "DockerDesktopCSharp");
        }

        public static bool HasException(HttpHeaders headers)
        {
            return headers.Contains(AcceptExceptionHeaderName);
        }

        public static HttpContent ToContent(System.Exception ex)
        {
            var binary = new BinaryFormatter();
            var stream = new MemoryStream();
            // BinaryFormatter needs the exception and everything it references to be serialisable,
            // or Serialize throws.
            binary.Serialize(stream, ex);

            return new ByteArrayContent(stream.ToArray());
        }

        public static async Task<System.Exception> FromContentAsync(HttpContent content)
        {
            // The binder checks each type named in the stream before the type is used.
            var binary = new BinaryFormatter { Binder = new ExceptionContentBinder() };
            var stream = await content.ReadAsStreamAsync();
            return (System.Exception) binary.Deserialize(stream);
        }

        // Only lets exception types and the simple values they carry be deserialized
        private sealed class ExceptionContentBinder : SerializationBinder
        {
            public override System.Type BindToType(string assemblyName, string typeName)
            {
                // Passing false makes an unresolvable name give null, which is rejected below with
                // a SerializationException instead of a type-load error.
                var type = System.Type.GetType($"{typeName}, {assemblyName}", false);
                var elementType = type;
                // Arrays are judged by their innermost element type, so string[][] is checked as
                // string.
                while (elementType != null && elementType.IsArray)
                {
                    elementType = elementType.GetElementType();
                }

                if (elementType == null || !IsAllowed(elementType))
                {
                    throw new SerializationException($"Type {typeName} is not allowed in exception content");
                }

                return type;
            }

            private static bool IsAllowed(System.Type type)
            {
                // ListDictionaryInternal is admitted because it is the runtime type behind
                // Exception.Data.
                return typeof(System.Exception).IsAssignableFrom(type)
                       || type.IsPrimitive
                       || type.IsEnum
                       || type == typeof(string)
                       || type == typeof(decimal)
                       || type == typeof(System.DateTime)
                       || type == typeof(System.TimeSpan)
                       || type == typeof(System.Guid)
                       || (type.Assembly == typeof(object).Assembly
                           && type.FullName != null
                           && type.FullName.StartsWith("System.Collections.ListDictionaryInternal"));
            }
        }
    }
}
