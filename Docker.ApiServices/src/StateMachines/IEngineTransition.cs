using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
        public interface IEngineTransition
        {
            /// <summary>
            /// GetAwaiter makes a transition awaitable directly.
            /// </summary>
            TaskAwaiter GetAwaiter();
            /// Cancels the transition, then wait until the transition is fully cancelled.
            Task CancelAndWaitAsync();
        }
}
