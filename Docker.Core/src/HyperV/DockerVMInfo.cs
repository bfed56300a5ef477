namespace Docker.Core.HyperV;

using System;

using SimCim.Root.Virtualization.V2;

/// <summary>
///     Description of a Docker VM
/// </summary>
public class DockerVMInfo
{
    /// <summary>
    ///     VM ID as named in Hyper-V
    /// </summary>
    public string ID { get; set; }

    /// <summary>
    ///     VM CPU count
    /// </summary>
    public int CPUs { get; set; }

    /// <summary>
    ///     Memory in MB
    /// </summary>
    public int MemoryMB { get; set; }

    /// <summary>
    ///     Path of the VHDX on disk
    /// </summary>
    public string VHDPath { get; set; }

    /// <summary>
    ///     Path of the ISO, or null
    /// </summary>
    public string DockerDesktopISO { get; set; }

    /// <summary>
    ///     State of the VM
    /// </summary>
    public VMStatus Status { get; set; }
}

/// <summary>VM CPU/Memory and disk configuration</summary>
public struct VMCreationOptions
{
    /// <summary>
    ///     Number of CPU requested
    /// </summary>
    public int CPUs { get; set; }

    /// <summary>
    ///     Amount of memory to reserve in MB
    /// </summary>
    public int MemoryMB { get; set; }

    /// <summary>
    ///     Path to the VHDX
    /// </summary>
    public string VHDPath { get; set; }

    /// <summary>
    ///     Size of the disk in bytes
    /// </summary>
    public ulong VHDSize { get; set; }

    /// <summary>Path to the Desktop Edition ISO</summary>
    public string DockerDesktopISO { get; set; }
}
