/*
 * Keeps registry logins consistent across the Docker client config file, the credential store and
 * registered callbacks. LogIn and Logout push a change outward: they write or erase the credential
 * in the store and add or remove the registry's auths entry in the config file. Start watches the
 * config directory, and when config.json changes, OnChanged rereads it and notifies each
 * registry's Sync callbacks. Both directions share a per-registry hash of the last credential
 * seen, guarded by one lock, which suppresses repeat notifications and saves.
 */
using Docker.Core;
using Docker.Core.Cli;
using Docker.Core.Di;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Docker.ApiServices.ClientConfig
{
    [ImplementedBy(typeof(DockerLoginSync))]
    public interface IDockerLoginSync
    {
        void LogIn(string registryUrl, Credential credential);

        void Sync(string registryUrl, Func<Credential, Task> onChanged);

        void Logout(string registryUrl);

        Credential GetCredentialFromStore(string registryUrl);
    }

    public class DockerLoginSync : IDockerLoginSync
    {
        /// <summary>
        /// Maps a registry URL to the GetHashCode of the last credential applied or observed; it is
        /// read and written only through UpdateLoginHash.
        /// </summary>
        private readonly Dictionary<string, int> _loginsHash;
        private readonly FileSystemWatcher _watcher;
        private readonly ICliOptionsLoader _cliOptionsLoader;
        private readonly IDockerCredentialExecutableWrapper _dockerCredentialExecutableWrapper;

        /// <summary>
        /// Sentinel passed to callbacks and to CredentialChanged when a registry is logged out.
        /// </summary>
        private readonly Credential _loggedOut = new Credential("--logged-out--", string.Empty);
        private readonly Dictionary<string, List<Func<Credential, Task>>> _syncAction = new Dictionary<string, List<Func<Credential, Task>>>();
        /// <summary>
        /// Serialises OnChanged and CredentialChanged so that the hash checks, store calls and
        /// config saves of the two paths don't interleave.
        /// </summary>
        private readonly object _changesLock = new object();

        public DockerLoginSync(ICliOptionsLoader cliOptionsLoader, IDockerCredentialExecutableWrapper dockerCredentialExecutableWrapper)
        {
            _loginsHash = new Dictionary<string, int>();
            _watcher = new FileSystemWatcher();
            _cliOptionsLoader = cliOptionsLoader;
            _dockerCredentialExecutableWrapper = dockerCredentialExecutableWrapper;
        }

        /// <summary>
        /// External edits are noticed only after this call, because the constructor only creates
        /// the watcher. The directory is created first because FileSystemWatcher rejects a Path
        /// that doesn't exist.
        /// </summary>
        public void Start()
        {
            var path = new FileInfo(Paths.DockerClientConfigFile).DirectoryName;
            Directory.CreateDirectory(path);
            _watcher.Path = path;
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            _watcher.Changed += OnChanged;
            _watcher.Created += OnChanged;
            _watcher.Deleted += OnChanged;
            _watcher.EnableRaisingEvents = true;
        }

        public void LogIn(string registryUrl, Credential credential)
        {
            CredentialChanged(registryUrl, credential);
        }

        /// <summary>
        /// Callbacks accumulate per registry URL, so registering the same delegate twice makes it
        /// run twice. They run only from OnChanged, never from LogIn or Logout.
        /// </summary>
        public void Sync(string registryUrl, Func<Credential, Task> onChanged)
        {
            if (!_syncAction.ContainsKey(registryUrl))
            {
                _syncAction[registryUrl] = new List<Func<Credential, Task>>();
            }

            _syncAction[registryUrl].Add(onChanged);
        }

        public void Logout(string registryUrl)
        {
            // Setting compatible empty credentials to use with all containers
            CredentialChanged(registryUrl, _loggedOut);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            // Only interested in config.json
            if (e.Name != "config.json")
            {
                return;
            }

            try
            {
                lock (_changesLock)
                {
                    var config = _cliOptionsLoader.Get();
                    if (config != null)
                    {
                        var auths = config.Auths;

                        // Only registries that have Sync callbacks are considered, and the
                        // credential helper supplies each one's current credential.
                        foreach (string registryUrl in auths.Keys)
                        {
                            if (_syncAction.ContainsKey(registryUrl))
                            {
                                Credential credential;
                                if (config.Auths.Keys.Contains(registryUrl))
                                {
                                    credential = _dockerCredentialExecutableWrapper.GetCredentialFromStore(registryUrl);
                                    if (credential == null)
                                    {
                                        // A registry missing from the store is skipped; later
                                        // registries in this event are still processed.
                                        continue;
                                    }
                                }
                                else
                                {
                                    credential = _loggedOut;
                                }

                                // Callbacks fire only when the credential's hash differs from the
                                // last one recorded. CredentialChanged records the hash before
                                // saving, so the watcher event from its own save normally finds no
                                // change, provided the store returns a credential with the same
                                // hash.
                                if (UpdateLoginHash(registryUrl, credential))
                                {
                                    foreach (Func<Credential, Task> syncAction in _syncAction[registryUrl])
                                    {
                                        // The returned task is not awaited; the loop moves on as
                                        // soon as each callback hands back its task.
                                        syncAction(credential);
                                    }
                                }
                            }
                        }

                        // The loop runs over a copy of the keys because UpdateLoginHash writes to
                        // _loginsHash inside it. A registry seen before but now missing from auths
                        // gets the logged-out sentinel once, and later events skip it because its
                        // hash already matches.
                        var loginsHashKeys = new Dictionary<string, int>(_loginsHash).Keys;
                        foreach (string url in loginsHashKeys)
                        {
                            if (_syncAction.ContainsKey(url) && !config.Auths.Keys.Contains(url))
                            {
                                if (!UpdateLoginHash(url, _loggedOut))
                                {
                                    continue;
                                }

                                foreach (Func<Credential, Task> syncAction in _syncAction[url])
                                {
                                    syncAction(_loggedOut);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Errors reading or parsing file
            }
        }

        /// <summary>
        /// Applies a local login or logout. When the hash shows a change, the store is updated
        /// first, then auths and credsStore are written back with a full config save. Example:
        /// calling LogIn twice with an identical credential saves only on the first call.
        /// </summary>
        private void CredentialChanged(string registryUrl, Credential cred)
        {
            lock (_changesLock)
            {
                if (UpdateLoginHash(registryUrl, cred))
                {
                    var content = _cliOptionsLoader.GetAsDictionary();
                    Dictionary<string, object> auths = _cliOptionsLoader.Get().Auths;

                    if (cred.EmptyPassword)
                    {
                        _dockerCredentialExecutableWrapper.RemoveCredentialFromStore(registryUrl);
                        auths.Remove(registryUrl);
                    }
                    else
                    {
                        _dockerCredentialExecutableWrapper.SetCredentialInStore(registryUrl, cred);
                        // The auths entry holds only a placeholder object; the credential itself
                        // is handed to the store.
                        auths[registryUrl] = new object();
                    }

                    content["auths"] = auths;

                    // Ensure desktop store is set
                    content["credsStore"] = "desktop";
                    _cliOptionsLoader.Save(content);
                }
            }
        }

        /// <summary>
        /// Records the hash and returns true when the registry is new or its credential hash
        /// differs; a repeat returns false and changes nothing.
        /// </summary>
        private bool UpdateLoginHash(string registryURL, Credential cred)
        {
            if (_loginsHash.Keys.Contains(registryURL) && _loginsHash[registryURL] == cred.GetHashCode())
            {
                // Skip if we're using the same and credential
                return false;
            }

            _loginsHash[registryURL] = cred.GetHashCode();
            return true;
        }

        public Credential GetCredentialFromStore(string registryUrl)
        {
            return _dockerCredentialExecutableWrapper.GetCredentialFromStore(registryUrl);
        }
    }
}
