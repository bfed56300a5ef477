/*
 * Extracts the diagnostics ID and bundle path from diagnostic tool output by matching line
 * prefixes.
 */
using System;

namespace Docker.Core {
  public class DiagnosticOutputParser : IDiagnosticOutputParser {
    public (string, string) GetDiagnosticsIdAndPath(string output) {
      // Splitting on both line endings handles Windows and Unix output, and empty lines are
      // dropped.
      var outputArray = output.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
      return (
        SanitizeDiagnosticOutput("Diagnostics ID:", outputArray),
        SanitizeDiagnosticOutput("Diagnostics Bundle:", outputArray)
      );
    }

    string SanitizeDiagnosticOutput(string text, string[] output) {
      var match = Array.Find(output, element => element.StartsWith(text));
      // Removes the label and surrounding whitespace, so "Diagnostics ID: abc" yields "abc".
      return match.Replace(text, "").Trim();
    }
  }
}
