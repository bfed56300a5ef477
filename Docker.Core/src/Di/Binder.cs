using System;
using System.Collections.Generic;

namespace Docker.Core.Di
{
    /// <summary>
    /// The bindings a module makes: an implementation type or a ready instance for a type.
    /// </summary>
    public class Binder
    {
        internal Dictionary<Type, Type> Types { get; } = new Dictionary<Type, Type>();
        internal Dictionary<Type, object> Instances { get; } = new Dictionary<Type, object>();

        public void Bind<T, TImpl>() where TImpl : T
        {
            Types[typeof(T)] = typeof(TImpl);
        }

        public void Bind<T>(T instance)
        {
            Instances[typeof(T)] = instance;
        }

        /// <summary>
        /// Replaces whatever an earlier module bound for the type.
        /// </summary>
        public void Rebind<T>(T instance)
        {
            Types.Remove(typeof(T));
            Instances[typeof(T)] = instance;
        }
    }
}
