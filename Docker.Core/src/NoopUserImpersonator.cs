/*
 * Satisfies IUserImpersonator without impersonating: each overload simply invokes its delegate and
 * passes back any result.
 */
using System;
namespace Docker.Core
{
    public class NoopUserImpersonator : IUserImpersonator
    {
        public T AsUser<T>(Accessor<T> accessor)
        {
            return accessor();
        }

        public void AsUser(Action action)
        {
            action();
        }
    }
}
