namespace Docker.Installer.Features
{
    /// <summary>
    /// Result of probing whether the Windows Hypervisor Platform (WHP) API is usable.
    /// </summary>
    public enum WhpAvailability
    {
        /// <summary>WHP API reachable, hypervisor present.</summary>
        Available,

        /// <summary>WHP API not available (feature missing).</summary>
        ApiUnavailable,

        /// <summary>API present but no hypervisor is running.</summary>
        NoHypervisor,

        /// <summary>Probe itself failed — treat as unknown rather than disabled.</summary>
        Unknown
    }
}
