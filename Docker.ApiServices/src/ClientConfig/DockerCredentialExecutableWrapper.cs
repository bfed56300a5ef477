/*
 * Drives the Desktop credential helper executable through ICmd with the subcommands store, erase
 * and get, one process run per call. Store sends a JSON payload built from CredentialStorePayload,
 * and get reads the same JSON shape back from standard output. Any exit code other than zero, any
 * exception from the run and any output that cannot be parsed are logged and reported to the
 * caller as false or null.
 */
using System;
using Docker.Core;
using static Docker.Core.Cmd;
using Newtonsoft.Json;

namespace Docker.ApiServices.ClientConfig
{
  public class DockerCredentialExecutableWrapper : IDockerCredentialExecutableWrapper
  {
    private readonly ICmd _cmd;
    private readonly ILogger _logger;
    private readonly string _credentialExecutablePath = Paths.DockerCredentialDesktop;

    public DockerCredentialExecutableWrapper(ICmd cmd, ILogger logger)
    {
      _cmd = cmd;
      _logger = logger;
    }

    public bool SetCredentialInStore(string registryUrl, Credential cred)
    {
      try
      {
        var jsonPayload = CreateCredentialStoreJsonPayload(registryUrl, cred);
        // The JSON payload is passed to Run as a third argument after the store subcommand.
        ProcessExecutionInfo result = _cmd.Run(_credentialExecutablePath, "store", jsonPayload);
        if (result.ExitCode != 0)
        {
          _logger.Error("Error setting credential in store: " + result.CombinedOutput);
        }

        // Success means exit code 0 and nothing else; for any other code the combined output is
        // logged before false is returned.
        return result.ExitCode == 0;
      }
      catch (Exception ex)
      {
        _logger.Error("Error setting credential in store: " + ex);
        return false;
      }
    }

    public bool RemoveCredentialFromStore(string url)
    {
      try
      {
        ProcessExecutionInfo result = _cmd.Run(_credentialExecutablePath, "erase", url);
        if (result.ExitCode != 0)
        {
          _logger.Error("Error removing credential from store: " + result.CombinedOutput);
        }

        return result.ExitCode == 0;
      }
      catch (Exception ex)
      {
        _logger.Error("Error removing credential from store: " + ex);
        return false;
      }
    }

    public Credential GetCredentialFromStore(string registryUrl)
    {
      ProcessExecutionInfo result;
      try
      {
        result = _cmd.Run(_credentialExecutablePath, "get", registryUrl);
      }
      catch (Exception ex)
      {
        _logger.Error("Error retrieving credential from store: " + ex);
        return null;
      }

      // === Analyze output ===

      // No credentials found
      if (result.ExitCode == 1 && result.StandardOutput.Contains("credentials not found"))
      {
        // A missing entry is an expected outcome, so it returns null without logging. This needs
        // both exit code 1 and the text on standard output.
        return null;
      }

      // Unexpected exit code or error message on stdout
      if (result.ExitCode != 0)
      {
        // Any other non-zero exit, including code 1 with different text, counts as an error.
        _logger.Error("Error getting credentials: " + result.CombinedOutput);
        return null;
      }

      // output json deserializable to Credential
      try
      {
        // Only Username and Secret are used; ServerURL in the output is ignored. If standard
        // output is the JSON literal null, reading Username throws, and the catch below turns that
        // into null.
        var storedCredential = JsonConvert.DeserializeObject<CredentialStorePayload>(result.StandardOutput);
        return new Credential(storedCredential.Username, storedCredential.Secret);
      }
      catch (Exception ex)
      {
        _logger.Error("Error parsing credentials from output");
        _logger.Error(ex.ToString());
        return null;
      }
    }

    public static string CreateCredentialStoreJsonPayload(string registryUrl, Credential cred)
    {
      // Credential.User maps to Username and Password maps to Secret, and the JSON keys keep these
      // property names, e.g. ServerURL.
      var payload = new CredentialStorePayload {ServerURL = registryUrl, Username = cred.User, Secret = cred.Password};
      return JsonConvert.SerializeObject(payload);
    }
  }

  /// <summary>
  /// The same shape serves both directions: it is serialized for store and deserialized from the
  /// output of get.
  /// </summary>
  public class CredentialStorePayload
  {
    public string ServerURL { get; set; }
    public string Username { get; set; }
    public string Secret { get; set; }
  }
}
