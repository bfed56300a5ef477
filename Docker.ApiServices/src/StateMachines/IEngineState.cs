using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// A state of an engine state machine, as handed to the state change sink.
    /// </summary>
    public interface IEngineState
    {
    }

    public static class EngineStateExtensions
    {
        /// <summary>
        /// Awaiting a state waits for it to end when it is a transition; any other state is already
        /// settled.
        /// </summary>
        public static TaskAwaiter GetAwaiter(this IEngineState state)
        {
            return state is IEngineTransition transition ? transition.GetAwaiter() : Task.CompletedTask.GetAwaiter();
        }
    }

    public class InvalidTransitionException : System.Exception
    {
        public InvalidTransitionException(string message) : base(message)
        {
        }
    }
}
