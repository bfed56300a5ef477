/*
 * Wraps an external credential helper that is run through ICmd. List runs it with "list" and
 * parses a JSON object of string pairs, and Erase runs it with "erase" and a server. A nonzero
 * exit from either becomes a CredentialManagerException that carries the helper's error output.
 */
using Docker.Core;
using static Docker.Core.Cmd;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;

namespace Docker.InstallerCli.Credentials
{
    public interface ICredentialManager
    {
        Dictionary<string, string> List();

        void Erase(string server);
    }

    public class CredentialManagerException: Exception
    {
        public CredentialManagerException(string message) : base(message) { }
    }

    public class CredentialManager:ICredentialManager
    {
        private readonly ICmd _cmd;
        /// <summary>
        /// Passed as the timeout to both ICmd.Run calls in this class.
        /// </summary>
        private const int Timeout = 5000;

        public CredentialManager(ICmd cmd)
        {
            _cmd = cmd;
        }

        public Dictionary<string, string> List()
        {
            ProcessExecutionInfo result = _cmd.Run(Paths.CredentialManager, "list", Timeout);

            if (result.ExitCode != 0)
            {
                throw new CredentialManagerException("Failed to list credentials: " + result.ErrorOutput);
            }

            // If the output deserializes to null, as the JSON literal null does, an empty
            // dictionary is returned instead, so this method never returns null.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(result.StandardOutput) ?? new Dictionary<string, string>();
        }

        public void Erase(string server)
        {
            ProcessExecutionInfo result = _cmd.Run(Paths.CredentialManager, "erase", server, Timeout);
            if (result.ExitCode != 0)
            {
                throw new CredentialManagerException("Failed to erase credentials: " + result.ErrorOutput);
            }
        }
    }
}
