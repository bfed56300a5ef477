/*
 * Contract for the action that opens the NPS survey, implemented by NpsAction.
 */
using Docker.Core.Di;

namespace Docker.WPF.Nps {
    [ImplementedBy(typeof(NpsAction))]
    public interface INpsAction {
        void Show();
    }
}
