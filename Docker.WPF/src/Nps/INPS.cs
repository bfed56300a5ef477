/*
 * Contract for showing the NPS survey and reporting whether showing succeeded.
 */
using Docker.Core.Di;

namespace Docker.WPF.Nps {
    [ImplementedBy(typeof(NPS))]
    public interface INPS {
        bool Show();
    }
}
