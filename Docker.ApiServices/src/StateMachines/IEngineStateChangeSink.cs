/*
 * Receives a state posted by an engine state machine, together with that machine.
 */
using Docker.Core.Di;

namespace Docker.ApiServices.StateMachines
{
    public interface IEngineStateChangeSink
    {
        void Post(IEngineStateMachine stateMachine, IEngineState state);
    }
}
