/*
 * Hosts the main window. On construction it repairs the download library path, tints the title bar
 * to the theme's paper colour through DWM, sets the view model and starts a background listener on
 * a named pipe for messages from other instances. Those messages and this process's own startup
 * arguments both go through AppArguments. It hands URLs, magnet links and .torrent or .txt files
 * to the downloader view model found inside the first app item. Dialogs open on the
 * "MainWindowRootDialog" host, and startup arguments are handled only once that host has loaded.
 */
using aTubeCatcher.Models;
using aTubeCatcher.ViewModels;
using aTubeCatcher.Views;
using MaterialDesignThemes.Wpf;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace aTubeCatcher;
/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared across the class; the cast button does nothing while this is null.
    /// </summary>
    public static CastWindow castingDlg;


    /// <summary>
    /// The server stream is created under this name, so a client must connect with the same name to
    /// be heard.
    /// </summary>
    const string PipeName = "GalneLio_Corp_aTubeCatcherAppPipe";
    /// <summary>
    /// Both are created by ListenForArgumentsFromOtherInstances and used by OnClosed to stop the
    /// listener, so that setup must run before the window can close.
    /// </summary>
    private Thread _pipeThread;
    private CancellationTokenSource _cancellationTokenSource;
    MainWindowViewModel _viewModel;
    private const int DWMWA_CAPTION_COLOR = 35;

    [DllImport("DwmApi")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, int[] attrValue, int attrSize);

    /// <summary>
    /// Takes the colour in 0x00BBGGRR order. EnsureHandle creates the HWND early, so this works
    /// from the constructor before the window is shown. The DWM return code is ignored and
    /// exceptions are swallowed, so where the attribute is unsupported the caption simply keeps its
    /// default colour.
    /// </summary>
    public void SetCaptionColor(int color)
    {
        try {
            var hWnd = new WindowInteropHelper(this).EnsureHandle();
            var colorValue = new int[] { color };
            DwmSetWindowAttribute(hWnd, DWMWA_CAPTION_COLOR, colorValue, sizeof(int));
        }
        catch (Exception) {
        }
    }
    public MainWindow()
    {
        ((App)Application.Current).appMainWindow = this;
        // The downloads list is saved only when the first app item hosts a DownloaderView whose
        // DataContext is a DownloaderViewModel; any other content skips the save.
        this.Closing += async (object s, CancelEventArgs e) => {
            if (this.DataContext is MainWindowViewModel viewModel) {
                if (viewModel.appItems[0].Content is DownloaderView d) {
                    if (d.DataContext is DownloaderViewModel downloaderViewModel) {
                        await downloaderViewModel.SaveDownloadsList();
                    }
                }
            }
        };

        this.Loaded += new RoutedEventHandler(_mainWindow_Loaded);
        try {
            // An empty setting or a folder that no longer exists is replaced by the storage
            // default and persisted; whether the folder is writable is checked later in the Loaded
            // handler.
            if (string.IsNullOrEmpty(Properties.Settings.Default.MyLibraryPath) || !Directory.Exists(Properties.Settings.Default.MyLibraryPath)) {
                Properties.Settings.Default.MyLibraryPath = StorageManager.getStorageDefaultFolder();
                Properties.Settings.Default.Save();
            }
        }
        catch (Exception) {
        }
        try {
            // If the theme resource is missing or is not a SolidColorBrush, the cast throws and
            // the caption keeps its default colour.
            Color c = ((SolidColorBrush)Application.Current.Resources["MaterialDesignPaper"]).Color;
            // DWM expects the colour as 0x00BBGGRR: for R=0x12, G=0x34, B=0x56 the value is
            // 0x563412.
            int color = (c.B << 16) | (c.G << 8) | c.R;
            SetCaptionColor(color);

        }
        catch (Exception) {
        }

        // The view model must exist before the pipe listener starts, because messages from other
        // instances reach AppArguments, which reads _viewModel.
        _viewModel = new MainWindowViewModel();
        DataContext = _viewModel;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        InitializeComponent();
        ListenForArgumentsFromOtherInstances();

        KeyDown += MainWindow_KeyDown;

        AppDomain.CurrentDomain.UnhandledException += (sender, e) => { return; };
        Thread.GetDomain().UnhandledException += (sender, e) => { return; };
    }

    private void MainWindow_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key) {
            default:
                break;
        }
    }

    private void _mainWindow_Loaded(object sender, RoutedEventArgs e)
    {

        try {
            // The toggle is kept in step with the culture's direction, so
            // FlowDirectionButton_Click starts from the state that is actually shown.
            if (!CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft) {
                this.FlowDirection = FlowDirection.LeftToRight;
                FlowDirectionToggleButton.IsChecked = false;
            }
            else {
                this.FlowDirection = FlowDirection.RightToLeft;
                FlowDirectionToggleButton.IsChecked = true;
            }
        }
        catch (Exception) {
        }

        // The path may exist yet still refuse writes, so the user is warned and the setting falls
        // back to the default folder.
        if (!StorageManager.CanWriteToDirectory(Properties.Settings.Default.MyLibraryPath)) {
            MessageBox.Show(Properties.Resources.WindowsIsBlockingAccessToSelectedDownloadsFolder + "\n\n" + Properties.Settings.Default.MyLibraryPath, Properties.Resources.WindowsControlledFolderError, MessageBoxButton.OK, MessageBoxImage.Warning);
            Properties.Settings.Default.MyLibraryPath = StorageManager.getStorageDefaultFolder();
            Properties.Settings.Default.Save();
        }
        checkWindowsVersion();
    }

    void checkWindowsVersion()
    {
        try {
            // Version 6.0 and 6.1 get the warning; 6.2 (Minor == 2) and anything with Major other
            // than 6 pass silently.
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 2) //check for windows vista / 7
            {
                MessageBox.Show(Properties.Resources.RuntimeRequiresNewVersionOfWindows + "\n\n\n" + Properties.Resources.NoCompatibleWithWindows7, Properties.Resources.VersionOfWindowsNotCompatible, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception) {
        }
    }
    private void UIElement_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from whatever holds mouse capture. A release that ends on a
        // scrollbar keeps the menu open, and any other release, including no capture at all,
        // unchecks the menu toggle.
        DependencyObject source = Mouse.Captured as DependencyObject;
        while (source != null) {
            if (source is ScrollBar)
                return;

            source = VisualTreeHelper.GetParent(source);
        }
        MenuToggleButton.IsChecked = false;
    }


    private void ResetWindowSize_Click(object sender, RoutedEventArgs e)
    {
        try {
            // Restores the fixed default size of 1160 by 700 and then recentres the window.
            this.Width = 1160;
            this.Height = 700;
            this.MoveToCenter();
        }
        catch (Exception) {
        }
    }

    private async void CastButton_Click(object sender, RoutedEventArgs e)
    {
        if (castingDlg != null) {
            try {
                // The shared dialog is switched to device-controller mode before each showing.
                castingDlg.dialogMode = CastingDialogMode.DeviceController;
                await DialogHost.Show(castingDlg, "MainWindowRootDialog");
            }
            catch (Exception) {
            }
        }
    }



    private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try {
            // The list works as a set of buttons. Clearing the selection lets the same item fire
            // again later, and the SelectionChanged raised by that clearing finds no AppItem and
            // does nothing.
            if (sender is ListBox listBox) {
                if (listBox.SelectedItem is AppItem appItem) {
                    appItem.Command?.Execute(null);
                    listBox.SelectedItem = null; // Clear selection if needed
                }
            }
        }
        catch (Exception) {
        }
    }
    private void AppArguments(string[] args)
    {
        // Runs on the UI thread because the pipe listener calls this from a background thread.
        // Invoke gets an async lambda, so it returns at the first await while the remaining
        // arguments are processed in order on the UI thread.
        base.Dispatcher?.Invoke(async () => {
            try {
                if (_viewModel.appItems[0].Content is DownloaderView downloaderView) {
                    if (downloaderView.DataContext is DownloaderViewModel downloaderViewModel) {
                        foreach (string arg in args) {
                            if (arg.StartsWith("http") && arg.IndexOf("://") >= 4) {
                                downloaderViewModel.recallDownloaderView();
                                downloaderViewModel.downloadByUrl.Execute(arg);
                            }
                            else if (arg.StartsWith("magnet:?")) {
                                downloaderViewModel.recallDownloaderView();
                                await downloaderViewModel.loadTorrentFile(arg);
                            }
                            else if (IsFilePath(arg)) {
                                // The extension is compared in lower case, so ".TORRENT" also
                                // matches. Other files, such as the executable path that
                                // GetCommandLineArgs puts first, are ignored.
                                if (Path.GetExtension(arg).ToLower() == ".torrent") {
                                    downloaderViewModel.recallDownloaderView();
                                    await downloaderViewModel.loadTorrentFile(arg);
                                }
                                else if (Path.GetExtension(arg).ToLower() == ".txt") {
                                    downloaderViewModel.recallDownloaderView();
                                    await downloaderViewModel.loadTxtFile(arg);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception) {
            }
        });

    }
    /// <summary>
    /// A relative name such as "list.txt" returns false without touching the disk, even if such a
    /// file exists in the current directory.
    /// </summary>
    private static bool IsFilePath(string path)
    {
        // Check if the path is an absolute or relative path
        if (!Path.IsPathRooted(path)) {
            return false;
        }

        // Check if the file exists at the given path
        return File.Exists(path);
    }

    private void ListenForArgumentsFromOtherInstances()
    {
        // Start the named pipe server thread
        _cancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _cancellationTokenSource.Token;

        // The lambda is async, so the thread itself ends at its first await and the loop continues
        // on pool threads. That is why window changes below go through the Dispatcher.
        _pipeThread = new Thread(async () => {
            try {
                // One server stream, inbound only, is created for the life of the window. A
                // failure to create it ends the listener thread silently. More than one instance
                // is allowed because a language change builds the new window before the old one
                // closes its stream.
                using (var pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)) {
                    // Clients are served one at a time. Each message is a full connect,
                    // read-to-end and disconnect before it is parsed.
                    while (!cancellationToken.IsCancellationRequested) {
                        try {
                            var bringToFront = false;
                            // Wait for a client to connect
                            await pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                            // Cancellation from OnClosed normally surfaces as
                            // OperationCanceledException from the wait; this check covers a
                            // connection that completes just as cancellation is requested.
                            if (cancellationToken.IsCancellationRequested)
                                break;
                            // Read the pipe data from the client
                            var stream = new System.IO.MemoryStream();

                            // Copy all data from the pipe into the memory stream
                            await pipeServer.CopyToAsync(stream, cancellationToken);
                            try {
                                // Disconnecting frees the single server stream so the next
                                // WaitForConnectionAsync can accept another client; a failure here
                                // is ignored.
                                pipeServer.Disconnect();
                            }
                            catch (Exception) {
                            }

                            // The first byte is a flag that is true for any nonzero value. For an
                            // empty message the read gets nothing, the byte stays 0 and the window
                            // is not raised.
                            var result = new byte[1];
                            // Read the bytes from the MemoryStream into the byte array
                            stream.Position = 0; // Reset MemoryStream position to the beginning
                            await stream.ReadAsync(result, 0, 1);

                            bringToFront = BitConverter.ToBoolean(result, 0);
                            // The remaining bytes are UTF-8 arguments joined by
                            // Environment.NewLine. For example, byte 01 followed by "a\r\nb" on
                            // Windows raises the window and passes ["a", "b"].
                            if (stream.Length > 1) {
                                result = new byte[stream.Length - 1];
                                await stream.ReadAsync(result, 0, result.Length);
                                var commandLineArgs = Encoding.UTF8.GetString(result);
                                AppArguments(commandLineArgs.Split(Environment.NewLine));
                            }
                            if (bringToFront) {
                                // A minimized window is restored first, because activating it
                                // alone would leave it minimized.
                                base.Dispatcher?.Invoke(() => {
                                if (this.WindowState == WindowState.Minimized) {
                                    this.WindowState = WindowState.Normal;
                                }
                                this.Activate();
                                bringToFront = true;
                                this.Topmost = false; // important 
                                this.Focus();         // important
                                });
                            }
                        }
                        catch (Exception) {
                        }
                    }
                }
            }
            catch (OperationCanceledException) {
            }
            catch (Exception) {
            }
        });

        // Make the thread a background thread so it doesn't prevent app shutdown
        _pipeThread.IsBackground = true;
        _pipeThread.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancelling the token aborts a pending WaitForConnectionAsync, which ends the listener
        // loop.
        _cancellationTokenSource.Cancel();
        _pipeThread.Join();
        base.OnClosed(e);
    }

    private void FlowDirectionButton_Click(object sender, RoutedEventArgs e)
    {
        // A checked toggle means right-to-left and an unchecked one means left-to-right.
        this.FlowDirection = (bool)FlowDirectionToggleButton.IsChecked ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try {
            // The address is quoted and passed to explorer, which opens it with the system's
            // default handler; any failure is swallowed.
            System.Diagnostics.Process.Start("explorer", "\"https://www.product-site.example/\"");
        }
        catch (Exception) {
        }
    }

    private async void DialogHost_Loaded(object sender, RoutedEventArgs e)
    {
        try {
            // Awaiting Show holds this handler until the welcome page closes, so the startup
            // arguments below are processed after it.
            if (!Properties.Settings.Default.DontShowWelcomeTip) {
                await DialogHost.Show(new Views.WelcomePage(), "MainWindowRootDialog");
            }
        }
        catch (Exception) {
        }
        // Startup arguments are handled once the host is loaded and the welcome tip, if shown, is
        // closed, so a torrent or magnet link can open its dialog on that host.
        AppArguments(Environment.GetCommandLineArgs());
    }

    private async void Show_AboutDialog(object sender, RoutedEventArgs e)
    {
        try {
            // Any failure to open the dialog, such as the host already showing one, is swallowed.
            await DialogHost.Show(new DialogAboutBox(), "MainWindowRootDialog");
        }
        catch (Exception) {
        }
    }
}
