/*
 * Carries an async callback to run before exit; with no callback given, the default one finishes
 * at once.
 */
using System;
using System.Threading.Tasks;

namespace Docker.Core
{
    public class Shutdown
    {
        public readonly Func<Task> BeforeExit;

        public Shutdown()
        {
            BeforeExit = () => Task.CompletedTask;
        }

        public Shutdown(Func<Task> beforeExit)
        {
            BeforeExit = beforeExit;
        }
    }
}
