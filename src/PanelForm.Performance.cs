using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  private void BuildHeaderParts() {
  }

  private void LayoutHeaderParts(int right) {
  }
}
}
