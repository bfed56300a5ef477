/*
 * Carries optional callbacks for PowerShell output objects and for verbose message lines.
 */
using System;
using Docker.Core;
using System.Management.Automation;
namespace Docker.Core
{
    public class PowerShellConfiguration
    {
        public Action<PSObject> OutputLineReceived { get; set; }
        public Action<string> VerboseLineReceived { get; set; }
    }
}
