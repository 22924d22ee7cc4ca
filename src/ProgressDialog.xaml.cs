using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher
{
    /// <summary>
    /// A "please wait" dialog shown in a DialogHost; its Cancel button cancels cancelToken and
    /// closes it.
    /// </summary>
    public partial class ProgressDialog : UserControl
    {
        public CancellationTokenSource cancelToken { get; set; }

        public ProgressDialog()
        {
            InitializeComponent();
            messageText.Text = Properties.Resources.WorkingOnTheLinkPleaseWait;
        }

        /// <summary>
        /// An empty title is not shown.
        /// </summary>
        public ProgressDialog(string title, string message, CancellationTokenSource cancellationTokenSource) : this()
        {
            if (!string.IsNullOrEmpty(title))
            {
                titleText.Text = title;
                titleText.Visibility = Visibility.Visible;
            }
            messageText.Text = message;
            cancelToken = cancellationTokenSource;
        }

        /// <summary>
        /// Closes the dialog host that shows this dialog; one that is not on screen yet (a link
        /// that failed at once) closes as soon as it is.
        /// </summary>
        public void Close()
        {
            if (IsLoaded)
                DialogHost.CloseDialogCommand.Execute(null, this);
            else
                Loaded += (s, e) => DialogHost.CloseDialogCommand.Execute(null, this);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            cancelToken?.Cancel();
            Close();
        }
    }
}
