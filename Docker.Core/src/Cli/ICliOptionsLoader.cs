using System.Collections.Generic;
using Docker.Core.Di;

namespace Docker.Core.Cli
{
    /// <summary>
    /// Reads and writes the CLI configuration file, with the admin settings applied.
    /// </summary>
    [ImplementedBy(typeof(CliOptionsLoader))]
    public interface ICliOptionsLoader
    {
        CliOptions Get();

        Dictionary<string, object> GetAsDictionary();

        void Save(Dictionary<string, object> options);
    }
}
