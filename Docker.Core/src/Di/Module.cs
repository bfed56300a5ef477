/*
 * Base for binding modules: subclasses implement Configure and call Bind or Rebind, which forward
 * to a Binder held only while Configure(Binder) runs.
 */
namespace Docker.Core.Di
{
    public abstract class Module
    {
        private Binder _binder;

        protected abstract void Configure();

        internal void Configure(Binder binder)
        {
            _binder = binder;
            try
            {
                Configure();
            }
            finally
            {
                // Cleared in finally so the binder is released even if Configure throws; any Bind
                // call made later fails on the null binder.
                _binder = null;
            }
        }

        protected void Bind<T, TImpl>() where TImpl : T
        {
            _binder.Bind<T, TImpl>();
        }

        protected void Bind<T>(T value)
        {
            _binder.Bind(value);
        }

        protected void Rebind<T>(T value)
        {
            _binder.Rebind(value);
        }
    }
}
