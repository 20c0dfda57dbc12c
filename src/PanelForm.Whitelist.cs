using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  private Control BuildWhitelistPage() {
    return new Panel();
  }
}
}
