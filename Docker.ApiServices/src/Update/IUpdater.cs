/*
 * Updates to the release given by an appcast URL.
 */
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.Update
{
    [ImplementedBy(typeof(Updater))]
    public interface IUpdater
    {
        Task UpdateTo(string appcastUrl);
    }
}
