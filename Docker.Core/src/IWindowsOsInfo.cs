using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(WindowsOsInfo))]
    public interface IWindowsOsInfo
    {
        string BuildNumber { get; }

        bool CanRunWSL2 { get; }

        bool IsHome { get; }
    }
}
