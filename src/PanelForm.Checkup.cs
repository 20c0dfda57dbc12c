using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  private Control BuildCheckupPage() {
    return new Panel();
  }
}
}
