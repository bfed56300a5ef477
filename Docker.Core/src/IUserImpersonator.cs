/*
 * Runs a delegate as a user, with value-returning and void overloads.
 */
using System;

namespace Docker.Core
{
    public interface IUserImpersonator
    {
        T AsUser<T>(Accessor<T> accessor);

        void AsUser(Action action);
    }
}
