using System;
using System.Windows;
using System.Windows.Controls;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Asks whether to restore the downloads list of the last session; closes its dialog host
    /// with true (restore) or false. Its check box is the ShowDialogRestoreSession setting.
    /// </summary>
    public partial class DialogAskRestoreSession : UserControl
    {
        public DialogAskRestoreSession()
        {
            InitializeComponent();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The binding has already written the setting; this keeps it for the next start.
                Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }
    }
}
