/*
 * Acts as an update prerequisite that holds when the current Windows version matches the predicate
 * text in Expression. Cancellation is checked before any work. Parsing and matching both happen
 * inside the try, so a malformed expression or a failure while reading the OS version is logged
 * and reported as not fulfilled rather than thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Logging;

namespace Docker.Core.UpdateDownloader
{
    public class OsVersionPreRequisite : IPrerequisite
    {
        private readonly Logger _logger = new Logger(typeof(OsVersionPreRequisite));

        public string Expression { get; set; }

        public string ErrorMessage { get; set; }

        public int ExitCode { get; set; }
        
        public Task<bool> IsFullFilledAsync(CancellationToken cancellationToken)
        {
            // This sits outside the try, so a cancelled token surfaces as an exception instead of
            // being turned into a false result.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var predicate = WindowsOSVersion.ParsePredicate(Expression);
                return Task.FromResult(predicate(WindowsOSVersion.Get()));
            }
            catch (Exception ex)
            {
                _logger.Info($"Failed to parse OS version prerequisite '{Expression}': {ex}");
                return Task.FromResult(false);
            }
        }
    }
}
