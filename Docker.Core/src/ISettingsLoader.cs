using System;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(SettingsLoader))]
    public interface ISettingsLoader
    {
        Settings Get();
        Settings SaveChanges(Action<Settings> changes);
        void ResetSettingsFile();
    }
}
