using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Docker.Core.Di
{
    /// <summary>
    /// The dependency container: one cached instance per implementation type. A type is resolved
    /// through the modules' bindings first, then the [ImplementedBy] attribute of an interface, then
    /// a public constructor of the class, whose parameters are resolved the same way. An interface
    /// with neither binding nor attribute gets a bound instance that implements it. The container
    /// hands out itself, and a Func&lt;T&gt; that resolves T when called.
    /// </summary>
    public class Singletons
    {
        private readonly object _lock = new object();
        private readonly Binder _binder = new Binder();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public Singletons(params Module[] modules)
        {
            foreach (var module in modules)
            {
                module.Configure(_binder);
            }
        }

        public T Get<T>()
        {
            return (T)Get(typeof(T));
        }

        public object Get(Type type)
        {
            lock (_lock)
            {
                if (type == typeof(Singletons))
                {
                    return this;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
                {
                    return Provider(type.GetGenericArguments()[0]);
                }
                if (_binder.Instances.TryGetValue(type, out var bound))
                {
                    return bound;
                }

                var implementation = ImplementationOf(type);
                if (implementation == null)
                {
                    var instance = _binder.Instances.Values.FirstOrDefault(type.IsInstanceOfType);
                    return instance ?? throw new InvalidOperationException($"No binding for {type.FullName}");
                }
                if (implementation != type)
                {
                    return Get(implementation);
                }

                if (!_instances.TryGetValue(type, out var created))
                {
                    created = NewInstance(type);
                    _instances[type] = created;
                }
                return created;
            }
        }

        /// <summary>
        /// A new instance of a concrete class, its constructor parameters taken from the container.
        /// </summary>
        public object NewInstance(Type type)
        {
            lock (_lock)
            {
                try
                {
                    var constructor = ConstructorOf(type);
                    var arguments = constructor.GetParameters().Select(p => Get(p.ParameterType)).ToArray();
                    return constructor.Invoke(arguments);
                }
                catch (TargetInvocationException e)
                {
                    throw new InvalidOperationException($"Unable to create {type.FullName}: {e.InnerException?.Message}", e.InnerException);
                }
            }
        }

        /// <summary>
        /// A Func&lt;T&gt; that resolves T when called, for classes that must not create T at once.
        /// </summary>
        private Delegate Provider(Type type)
        {
            var get = Expression.Call(Expression.Constant(this), typeof(Singletons).GetMethod(nameof(Get), new[] { typeof(Type) }),
                Expression.Constant(type));
            return Expression.Lambda(typeof(Func<>).MakeGenericType(type), Expression.Convert(get, type)).Compile();
        }

        private Type ImplementationOf(Type type)
        {
            if (_binder.Types.TryGetValue(type, out var bound))
            {
                return bound;
            }
            var implementedBy = type.GetCustomAttribute<ImplementedByAttribute>();
            if (implementedBy != null)
            {
                return implementedBy.Type;
            }
            return type.IsInterface || type.IsAbstract ? null : type;
        }

        /// <summary>
        /// The public constructor with the most parameters that the container can supply (no
        /// strings or values); a class without a public one may use its non-public ones.
        /// </summary>
        private static ConstructorInfo ConstructorOf(Type type)
        {
            var constructors = type.GetConstructors();
            if (constructors.Length == 0)
            {
                constructors = type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance);
            }
            var constructor = constructors
                .Where(c => c.GetParameters().All(p => !p.ParameterType.IsValueType && p.ParameterType != typeof(string)))
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault();
            return constructor ?? throw new InvalidOperationException($"{type.FullName} has no constructor the container can call");
        }
    }
}
