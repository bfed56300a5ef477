/*
 * Argument exception type for installer input errors; it only forwards the message.
 */
using System;

namespace Docker.Installer
{
    internal class InstallerArgumentException : ArgumentException
    {
        public InstallerArgumentException(string message) : base(message)
        {
        }
    }
}
