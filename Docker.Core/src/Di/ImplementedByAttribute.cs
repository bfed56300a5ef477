/*
 * Interface-only attribute that records a single Type, exposed read-only, for lookup elsewhere.
 */
using System;

namespace Docker.Core.Di
{
    [AttributeUsage(AttributeTargets.Interface)]
    public class ImplementedByAttribute : Attribute
    {
        public ImplementedByAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }
}
