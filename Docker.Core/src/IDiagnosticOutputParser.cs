using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(DiagnosticOutputParser))]
    public interface IDiagnosticOutputParser
    {
        /// <summary>
        /// The diagnostics ID and the bundle path printed by the diagnose tool.
        /// </summary>
        (string, string) GetDiagnosticsIdAndPath(string output);
    }
}
