/*
 * Prerequisite that checks the running Windows version against an expression string taken from the
 * manifest. Lazy parses and tests the expression at most once, on the first read of IsFullFilled.
 * Any exception from parsing or testing is logged and counts as not fulfilled. Lazy also caches
 * that exception, so later reads rethrow it, log it again and return false.
 */
using System;
using Windows.Data.Json;

namespace CommunityInstaller
{
    internal class OsVersionPreRequisite : IPrerequisite
    {
        private readonly ILog _log;
        private readonly Lazy<bool> _isFullFilled;

        public string ErrorMessage { get; set; }
        public string Expression { get; set; }

        public OsVersionPreRequisite(ILogManager logManager)
        {
            this._log = logManager.GetLogger("OsVersionPreRequisite");
            // The lambda reads Expression only when first evaluated, so Expression must be set
            // before IsFullFilled is read. FromJson does this through the object initializer.
            this._isFullFilled = new Lazy<bool>(() => WindowsOSVersion.ParsePredicate(Expression).Invoke(WindowsOSVersion.Get()));
        }

        public bool IsFullFilled => this.LazyIsFullFilled();

        public static OsVersionPreRequisite FromJson(ILogManager logManager, JsonObject jobj)
        {
            var ErrorMessage = jobj.GetNamedString("errorMessage");
            var expression = jobj.GetNamedString("expression");
            return new OsVersionPreRequisite(logManager)
            {
                ErrorMessage = ErrorMessage,
                Expression = expression,
            };
        }

        private bool LazyIsFullFilled()
        {
            try
            {
                return this._isFullFilled.Value;
            }
            catch (Exception ex)
            {
                _log.LogError($"Failed to parse OS version prerequisite: {ex}");
                return false;
            }
        }

    }
}
