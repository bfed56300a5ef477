/*
 * Declares a check of whether a named value under a policy group path is enabled.
 */
using Docker.Core.Di;

namespace Docker.Engines
{
    [ImplementedBy(typeof(WindowsPolicyHelper))]
    public interface IWindowsPolicyHelper
    {
        bool IsPolicyEnabled(string groupPath, string valueName);
    }
}
