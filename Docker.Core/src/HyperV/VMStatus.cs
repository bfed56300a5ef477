/*
 * Names numeric VM state codes stored as ushort; casting a code with no member yields an unnamed
 * value.
 */
namespace Docker.Core.HyperV;

/// <summary>
///     State of a VM
/// </summary>
public enum VMStatus : ushort
{
    Unknown = 0,
    Running = 2,
    Stopped = 3,
    Paused = 32768,
    Suspended = 32769,
    Starting = 32770,
    Saving = 32773,
    Stopping = 32774,
    Pausing = 32776,
    Resuming = 32777,
    ForceShutdown = 32781
}
