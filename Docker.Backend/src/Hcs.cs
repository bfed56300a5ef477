namespace Docker.Backend
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Newtonsoft.Json;

    public class Hcs
    {
        /// <summary>
        /// ExactSpelling stops the runtime from trying A or W suffixed names. The marshaller copies
        /// each out string and frees the native buffer with CoTaskMemFree.
        /// </summary>
        [DllImport("vmcompute.dll", EntryPoint = "HcsEnumerateComputeSystems", ExactSpelling = true)]
        private static extern int HcsEnumerateComputeSystems(
           [MarshalAs(UnmanagedType.LPWStr)] string query,
           [MarshalAs(UnmanagedType.LPWStr)] out string computeSystems,
           [MarshalAs(UnmanagedType.LPWStr)] out string result);

        public List<ComputeSystemResume> QueryComputeSystems(ComputeSystemQuery query)
        {
            // Null lists are left out of the JSON, so an empty query serializes as "{}".
            var queryJson = JsonConvert.SerializeObject(query);
            var hr = HcsEnumerateComputeSystems(queryJson, out var response, out var message);
            // Any nonzero return throws, including positive values, with the returned message as
            // the exception text.
            if (hr != 0)
            {
                throw new InvalidOperationException(message);
            }

            // Property names are mapped directly because ComputeSystemResume has no JsonProperty
            // attributes. A JSON null response yields null rather than an empty list.
            return JsonConvert.DeserializeObject<List<ComputeSystemResume>>(response);
        }

        /// <summary>
        /// Provides deserialization for the JSON query that is passed into
        /// the Host Compute System APIs.
        /// </summary>
        public class ComputeSystemQuery
        {
            /// <summary>
            /// Gets the optional Ids of the compute systems to select
            /// </summary>
            [JsonProperty("Ids", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Ids { get; set; }

            /// <summary>
            /// Gets the optional types of the compute systems to select
            /// </summary>
            [JsonProperty("Types", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Types { get; set; }

            /// <summary>
            /// Gets the optional names of the compute systems to select
            /// </summary>
            [JsonProperty("Names", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Names { get; set; }

            /// <summary>
            /// Gets the optional owners of the compute systems to select
            /// </summary>
            [JsonProperty("Owners", NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Owners { get; set; }
        }

        /// <summary>
        /// Fields are filled by name from each entry of the enumeration response.
        /// </summary>
        public class ComputeSystemResume
        {
            /// <summary>
            /// Gets the ID of the compute system
            /// </summary>
            public string Id { get; set; }

            /// <summary>
            /// Gets the name of the container
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets the owner of the compute system
            /// </summary>
            public string Owner { get; set; }

            /// <summary>
            /// Gets the OCI unique identifier of the compute system
            /// </summary>
            public string RuntimeId { get; set; }
        }

        /// <summary>
        /// Represents an ETW event that corresponds to one of the error
        /// event levels.
        /// </summary>
        public class ErrorEvent
        {
            /// <summary>
            /// Gets or sets the event message.
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// Gets or sets the event's stack trace.
            /// </summary>
            public string StackTrace { get; set; }

            /// <summary>
            /// Gets or sets the provider from which the event was issued.
            /// </summary>
            public string Provider { get; set; }

            /// <summary>
            /// Gets or sets the event ID.
            /// </summary>
            public ushort EventId { get; set; }

            /// <summary>
            /// Gets or sets the event flags.
            /// </summary>
            public uint Flags { get; set; }

            /// <summary>
            /// Gets or sets an optional source for the event. For container
            /// events, the source is usually the name of the container.
            /// </summary>
            public string Source { get; set; }
        }
    }
}
