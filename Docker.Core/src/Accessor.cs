/*
 * Parameterless delegate that produces a value of T, covariant in T.
 */
namespace Docker.Core
{
    public delegate T Accessor<out T>();
}
