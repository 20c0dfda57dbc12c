using System.Windows.Forms;

namespace PaviseApp {
internal sealed partial class PanelForm {
  private Control BuildLogsPage() {
    var view = new LogStreamView { Height = host.ClientSize.Height };
    // Each time the page is shown it follows the guard's current or last session.
    view.ParentChanged += (s, e) => view.ActiveSession = gameMode.SessionToken;
    return view;
  }
}
}
