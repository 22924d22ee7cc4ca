using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher
{
    /// <summary>
    /// A "please wait" dialog shown in a DialogHost while something runs; its Cancel button
    /// cancels cancelToken and closes it.
    /// </summary>
    public partial class ProgressDialog : UserControl
    {
        private bool closeRequested;

        /// <summary>
        /// Cancelled by the Cancel button; the work being waited for watches it.
        /// </summary>
        public CancellationTokenSource cancelToken { get; set; }

        public ProgressDialog()
        {
            InitializeComponent();
            messageText.Text = Properties.Resources.WorkingOnTheLinkPleaseWait;
            this.Loaded += ProgressDialog_Loaded;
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
            if (message != null)
            {
                messageText.Text = message;
            }
            cancelToken = cancellationTokenSource;
        }

        /// <summary>
        /// Closes the dialog host that shows this dialog. Callable from any thread; a dialog that
        /// is not on screen yet closes as soon as it is.
        /// </summary>
        public void Close()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(Close);
                    return;
                }
                closeRequested = true;
                if (IsLoaded)
                {
                    DialogHost.CloseDialogCommand.Execute(null, this);
                }
            }
            catch (Exception)
            {
            }
        }

        private void ProgressDialog_Loaded(object sender, RoutedEventArgs e)
        {
            if (closeRequested)
            {
                DialogHost.CloseDialogCommand.Execute(null, this);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                cancelToken?.Cancel();
            }
            catch (Exception)
            {
            }
            Close();
        }
    }
}
