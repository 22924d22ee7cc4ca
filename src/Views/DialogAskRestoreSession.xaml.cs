using System.Windows.Controls;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Asks whether to restore the downloads list of the last session; closes its dialog host
    /// with true (restore) or false.
    /// </summary>
    public partial class DialogAskRestoreSession : UserControl
    {
        public DialogAskRestoreSession()
        {
            InitializeComponent();
        }
    }
}
