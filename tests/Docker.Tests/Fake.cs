using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Xunit;

// The tests share the user folders of the run (test.runsettings points HOME at a temporary one).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Docker.Tests
{
    /// <summary>
    /// Stands in for an interface: records each call with its arguments and answers with the
    /// handler given for the method, or else with an empty result (a completed task, a default
    /// value). A handler may set the out arguments in the array it gets.
    /// </summary>
    internal class Fake<T> : RealProxy
    {
        private readonly Dictionary<string, Func<object[], object>> _handlers = new Dictionary<string, Func<object[], object>>();
        private readonly List<(string Method, object[] Args)> _calls = new List<(string, object[])>();

        public Fake() : base(typeof(T))
        {
            Object = (T)GetTransparentProxy();
        }

        public T Object { get; }

        public Fake<T> On(string method, Func<object[], object> handler)
        {
            _handlers[method] = handler;
            return this;
        }

        /// <summary>
        /// The arguments of each call of the method, in call order.
        /// </summary>
        public List<object[]> Calls(string method)
        {
            lock (_calls)
            {
                return _calls.Where(c => c.Method == method).Select(c => c.Args).ToList();
            }
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            var method = (MethodInfo)call.MethodBase;
            var args = call.Args;
            lock (_calls)
            {
                _calls.Add((method.Name, args));
            }

            try
            {
                var result = _handlers.TryGetValue(method.Name, out var handler) ? handler(args) : Empty(method.ReturnType);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }

        private static object Empty(Type type)
        {
            if (type == typeof(Task))
            {
                return Task.CompletedTask;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(result).Invoke(null, new[] { Empty(result) });
            }

            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    internal static class TempPath
    {
        /// <summary>
        /// Waits up to ten seconds for the condition, and returns it.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }

            return condition();
        }

        public static string Create(string name = "file")
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }
}
