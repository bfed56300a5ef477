/*
 * Contract for a build-number deprecation confirmation, implemented by DeprecateMessageBox.
 */
using Docker.Core.Di;

namespace Docker.WPF {
    [ImplementedBy(typeof(DeprecateMessageBox))]
    public interface IDeprecateMessageBox {
        void ShowConfirm(int buildNumber);
    }
}
