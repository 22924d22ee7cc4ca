/*
 * Implements the download panel's code-behind: it sets a DownloaderViewModel as its DataContext
 * and hands URLs, clicked cards and MP3 requests to that model's commands. While the
 * EnableClipboardLinkMonitor setting is on, a background timer polls the clipboard on the UI
 * thread. Each new absolute URL it finds raises a tray balloon, and clicking the balloon fills the
 * URL box and runs the download button's command. The code-behind also picks and saves the
 * download folder and, on first load, may offer to restore the previous session's download list.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using Resources = aTubeCatcher.Properties.Resources;

namespace aTubeCatcher
{
    /// <summary>
    /// Lógica de interacción para DownloaderView.xaml
    /// </summary>
    public partial class DownloaderView : UserControl
    {
        /// <summary>
        /// Static, so the restore-session prompt in DialogHost_Loaded appears only once per
        /// process, even if several instances of this view are created.
        /// </summary>
        private static bool firstTimeLoad = false;
        /// <summary>
        /// Backed by a dependency property so bindings can observe it; its default is false.
        /// </summary>
        public bool isItemSelected
        {
            get { return (bool)GetValue(isItemSelectedProperty); }
            set { SetValue(isItemSelectedProperty, value); }
        }
        public static readonly DependencyProperty isItemSelectedProperty
            = DependencyProperty.Register("isItemSelected", typeof(bool),
            typeof(MainWindow), new PropertyMetadata(false));

        private System.Threading.Timer ClipBoardMonitor;
        public DownloaderView()
        {
            InitializeComponent();
            DataContext = new DownloaderViewModel();

            // Starts polling now if the setting is already on, and the settings handler below
            // starts or stops it whenever the user toggles the setting.
            setClipboardMonitor();
            Properties.Settings.Default.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Properties.Settings.Default.EnableClipboardLinkMonitor))
                {
                    setClipboardMonitor();
                }
            };

            // Stops and releases the polling timer when the dispatcher shuts down, so no callback
            // tries to Invoke onto a dispatcher that is closing.
            this.Dispatcher.ShutdownStarted += async (s, e) =>
            {
                try
                {
                    ClipBoardMonitor?.Change(-1, Timeout.Infinite);
                    ClipBoardMonitor?.Dispose();
                }
                catch (Exception err)
                {

                }
            };
        }

        private void setClipboardMonitor()
        {
            var enabled = Properties.Settings.Default.EnableClipboardLinkMonitor;
            if (enabled)
            {
                // Disposes any existing timer before creating a new one, so turning the setting on
                // twice never leaves two timers polling.
                ClipBoardMonitor?.Dispose();
                ClipBoardMonitor = this.tmrClipboardMonitorTimer();
            }
            else
            {
                // Change(-1, -1) cancels any pending callbacks before the timer is disposed.
                ClipBoardMonitor?.Change(-1, -1);
                ClipBoardMonitor?.Dispose();
            }
        }
        /// <summary>
        /// Creates a thread-pool timer that first fires after 3000 ms and then every 3000 ms.
        /// </summary>
        private System.Threading.Timer tmrClipboardMonitorTimer()
        {
            return new System.Threading.Timer(
                (state) =>
                {
                    try
                    {
                        // The Clipboard class needs the STA UI thread, so each tick is marshalled
                        // through Dispatcher.Invoke. Any exception is swallowed so a failed
                        // clipboard read does not escape the timer callback.
                        this.Dispatcher?.Invoke(() =>
                        {
                            this.CheckClipboardForLinks();
                        });
                    }
                    catch (Exception e)
                    {
                    }
                },
                null,
                3000,
                3000);
        }

        /// <summary>
        /// Brings the application's MainWindow forward: a minimized window is restored, then
        /// activated and focused, so the user sees the download that a balloon click starts.
        /// </summary>
        private void FindMainWindow()
        {
            var mainwindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainwindow != null)
            {
                this.Dispatcher?.Invoke(() =>
                {
                    if (mainwindow.WindowState == WindowState.Minimized)
                    {
                        mainwindow.WindowState = WindowState.Normal;
                    }
                    mainwindow.Activate();
                    mainwindow.Topmost = false;
                    mainwindow.Focus();
                });
            }
        }
        /// <summary>
        /// Static and never cleared, so each distinct clipboard text is handled at most once per
        /// process, across all instances.
        /// </summary>
        private static HashSet<string> copiedUrls = new HashSet<string>();
        public void CheckClipboardForLinks()
        {
            if (Clipboard.ContainsText())
            {
                var clipboardtext = Clipboard.GetText(TextDataFormat.Text);
                if (clipboardtext != null)
                {
                    // Text already seen, or longer than 2048 characters, is skipped. Over-long
                    // text is not recorded, so it is rechecked on every tick.
                    if (copiedUrls.Contains(clipboardtext) || clipboardtext.Length > 2048)
                    {
                        return;
                    }
                    // Recorded before the URL test, so text that is not a URL is also never
                    // checked again.
                    copiedUrls.Add(clipboardtext);
                    if (Uri.IsWellFormedUriString(clipboardtext, UriKind.Absolute))
                    {
                        var notification = new System.Windows.Forms.NotifyIcon()
                        {
                            Icon = System.Drawing.SystemIcons.Information,
                            BalloonTipTitle = Properties.Resources.PasteFromClipboard,
                            BalloonTipText = "\n\r" + clipboardtext
                        };
                        // A click copies the URL into the box and runs the download button's
                        // command with that button's own CommandParameter. The icon is then
                        // disposed so it leaves the tray.
                        notification.BalloonTipClicked += (s, e) =>
                        {
                            try
                            {
                                this.VideoUrl.Text = clipboardtext;
                                this.FindMainWindow();
                                this.botonDescarga.Command.Execute(this.botonDescarga.CommandParameter);
                            }
                            catch (Exception err)
                            {

                            }
                            notification.Dispose();
                        };
                        // When the balloon closes without a click, the tray icon is disposed the
                        // same way.
                        notification.BalloonTipClosed += (s, e) => notification.Dispose();
                        notification.Visible = true;
                        notification.ShowBalloonTip(5000);
                    }
                }
            }
        }
        public void showChangeFolder()
        {
            try
            {
                // Shows the current folder as the starting selection only if it still exists.
                // Cancelling, or choosing a path that does not exist, leaves carpeta.Text
                // unchanged.
                var fbd = new System.Windows.Forms.FolderBrowserDialog();
                fbd.Description = Properties.Resources.SaveDownloadsTo;
                fbd.ShowNewFolderButton = true;
                fbd.UseDescriptionForTitle = true;
                if (Directory.Exists(this.carpeta.Text))
                {
                    fbd.SelectedPath = this.carpeta.Text;
                }
                var result = fbd.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.Cancel)
                    return;
                if (Directory.Exists(fbd.SelectedPath))
                {
                    this.carpeta.Text = fbd.SelectedPath;
                }
            }
            catch (Exception e)
            {
            }
        }
        void initProfiles()
        {
            try
            {
                // Loads the conversion profiles with an empty argument and inserts a profile built
                // from null at the front of the returned list. Errors are written to the console.
                VideoConverter.loadConversionProfilesXml("")
                    .Insert(0, new VideoConversionProfile(null));
            }
            catch (Exception e)
            {
                Console.WriteLine("Mainwindow.initProfiles() : " + e.Message.ToString());
            }
        }
        private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The folder path is wrapped in quotes so paths with spaces reach explorer as a
                // single argument.
                Process.Start("explorer", "\"" + carpeta.Text + "\"");
            }
            catch (Exception err)
            {

            }
        }
        private void ChangeFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                showChangeFolder();
                // This runs even when the dialog was cancelled, so the current folder is
                // rechecked. If it cannot be written to, the user is warned and the folder falls
                // back to the storage default before being saved as MyLibraryPath.
                if (!StorageManager.CanWriteToDirectory(this.carpeta.Text))
                {
                    MessageBox.Show(
                        $"{Properties.Resources.WindowsIsBlockingAccessToSelectedDownloadsFolder}\n\n{this.carpeta.Text}\n\n{Properties.Resources.PleaseSelectADifferentFolderToSaveYourDownloads}",
                        Properties.Resources.WindowsControlledFolderError,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                        );
                    this.carpeta.Text = StorageManager.getStorageDefaultFolder();
                }
                Properties.Settings.Default.MyLibraryPath = this.carpeta.Text;
                Properties.Settings.Default.Save();

            }
            catch (Exception err)
            {

            }
        }
        private async void BotonDialog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {

            }
        }
        private void ExtendedClosingEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
        }
        /// <summary>
        /// Unlike the clipboard monitor, this accepts only well-formed absolute URIs, and it does
        /// not consult or update copiedUrls.
        /// </summary>
        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            if (Clipboard.ContainsText())
            {
                string clipboardText = Clipboard.GetText(TextDataFormat.Text);
                if (Uri.IsWellFormedUriString(clipboardText, UriKind.Absolute))
                {
                    this.VideoUrl.Text = clipboardText;
                }
            }
        }

        private async void DialogHost_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!firstTimeLoad)
                {
                    firstTimeLoad = true;
                    if (Properties.Settings.Default.ShowDialogRestoreSession)
                    {
                        if (this.DataContext is DownloaderViewModel dataContext && dataContext.CheckIfLastSessionFileExists())
                        {
                            // The restore dialog's result counts as yes only if it is the boolean
                            // true. Any other result, including null, skips the restore.
                            var result = await DialogHost.Show(new Views.DialogAskRestoreSession(), "DownloaderViewRootDialog");
                            if (result is object && result is bool shouldLoad && shouldLoad == true)
                            {
                                var progressDialog = new ProgressDialog("", Properties.Resources.RecoveringDownloadList, new CancellationTokenSource());
                                // The progress dialog is shown without awaiting, because awaiting
                                // Show would wait until the dialog closes. The 500 ms delay gives
                                // it time to appear before loading starts.
                                _ = DialogHost.Show(progressDialog, "DownloaderViewRootDialog");
                                await Task.Delay(500);
                                await dataContext.LoadDownloadsList(progressDialog.cancelToken);
                                // Closes the progress dialog by passing the dialog itself as the
                                // command target, once loading finishes or is cancelled through
                                // its token.
                                DialogHost.CloseDialogCommand.Execute(null, progressDialog);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {

            }
        }
        private void ToggleButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Saves the current settings to disk right after the toggle is clicked.
                Properties.Settings.Default.Save();
            }
            catch (Exception err)
            {

            }
        }

        private void DownloadAsMP3_ButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is DownloaderViewModel viewmodel)
            {
                // Passes the URL box's text as the command parameter. If the command is null,
                // nothing happens.
                viewmodel.downloadByUrlAsMP3?.Execute(this.VideoUrl.Text);
            }
        }

        private void Card_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.DataContext is DownloaderViewModel viewmodel)
                {
                    if (sender is Card card)
                    {
                        // The right-clicked Card is passed to the view model, which builds the
                        // context menu for it.
                        viewmodel.ShowContextMenu?.Execute(card);
                    }
                }
            }
            catch (Exception err)
            {

            }
        }
    }
}
