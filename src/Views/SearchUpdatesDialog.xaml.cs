/*
 * Checks a version file over HTTP once, one second after the dialog is created, and tells the user
 * whether the running build is current. isUpdateAvailable tries several hosts in order, parses the
 * first successful response into atcVersion, keeps it in updateInfo and compares its version with
 * the application assembly's version. The tick handler then shows a message for the result and
 * closes the host dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using System.Net.Http;
using Newtonsoft.Json;
using static aTubeCatcher.Views.SearchUpdatesDialog;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Interaction logic for SearchUpdatesDialog.xaml
    /// </summary>
    public partial class SearchUpdatesDialog : UserControl
    {
        /// <summary>
        /// The first tick comes one second after construction, and the handler stops the timer at
        /// once, so the check runs a single time.
        /// </summary>
        DispatcherTimer tmrUpdate = new DispatcherTimer();
        public SearchUpdatesDialog()
        {
            InitializeComponent();
            tmrUpdate.Interval = new TimeSpan(0, 0, 1);
            tmrUpdate.Tick += TmrUpdate_Tick;
            tmrUpdate.Start();
        }
        public enum atcUpdateCheckResult
        {
            Error, NoUpdate, UpdateAvailable
        }
        private async void TmrUpdate_Tick(object? sender, EventArgs e)
        {
            tmrUpdate.Stop();
            atcUpdateCheckResult r = await isUpdateAvailable();
            // Any result other than NoUpdate, Error included, takes the second branch and opens
            // the download page.
            if (r == atcUpdateCheckResult.NoUpdate)
            {
                MessageBox.Show(aTubeCatcher.Properties.Resources.AllIsUpToDate, "aTube Catcher " + System.Windows.Application.ResourceAssembly.GetName().Version?.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
                // Closing is dispatched onto the control's thread, with this control as the
                // command target.
                this.Dispatcher?.Invoke(() => { DialogHost.CloseDialogCommand.Execute(null, this); });
            }
            else
            {
                MessageBox.Show(aTubeCatcher.Properties.Resources.PleaseInstallLatestVersion + "\n\nhttps://www.downloads-site.example/", "aTube Catcher", MessageBoxButton.OK, MessageBoxImage.Warning);
                StorageManager.Open_WithExplorer(@"https://www.downloads-site.example/");
                this.Dispatcher?.Invoke(() => { DialogHost.CloseDialogCommand.Execute(null, this); });
            }
        }

        /// <summary>
        /// Json.NET fills these fields from the response by name, ignoring case. Only version is
        /// read here; the whole record is kept in updateInfo.
        /// </summary>
        public struct atcVersion
        {
            public DateTime date;
            public string platform;
            public string cpu;
            public string url;
            public string installer_url;
            public string version;
        }

        /// <summary>
        /// Holds the last successfully fetched record, even when it shows no update, and stays
        /// default until a check succeeds.
        /// </summary>
        public static atcVersion updateInfo;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(null, null);
        }
        public static async Task<atcUpdateCheckResult> isUpdateAvailable()
        {
            atcUpdateCheckResult ret = atcUpdateCheckResult.Error;
            try
            {
                // Uses the application's proxy only when the UseProxyServer setting is on. Follows
                // redirects and decompresses gzip or deflate responses.
                using var httpHandler = new HttpClientHandler()
                {
                    AllowAutoRedirect = true,
                    UseCookies = true,
                    UseDefaultCredentials = false,
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                    Proxy = WebDownloader.GetProxy(),
                    UseProxy = Properties.Settings.Default.UseProxyServer,
                    CheckCertificateRevocationList = false
                };
                using var http = new HttpClient(httpHandler);

                // Added without validation, so the free-form value is sent as built: app name and
                // version, x64 or x86 process, OS version, processor architecture and whether the
                // OS is 64-bit.
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "aTube Catcher " + System.Windows.Application.ResourceAssembly.GetName().Version?.ToString() + " " + (Environment.Is64BitProcess ? "x64" : "x86") + " (" + Environment.OSVersion + $"; {Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")}" + $"; 64 bit compat: {Environment.Is64BitOperatingSystem})");

                HttpResponseMessage resp = null;
                string proto = "https";
                // Only the first request's exceptions are caught here. An exception in a later
                // attempt ends the chain and falls to the outer catch, which returns Error.
                try
                {
                    resp = await http.GetAsync(proto + "://www.downloads-site.example/versioninfo.json");
                }
                catch (Exception) { }
                // Each further host is tried only while there is no successful response, so the
                // first success ends the chain.
                if (resp == null || !resp.IsSuccessStatusCode)
                {
                    resp = await http.GetAsync(proto + "://www.downloads-site.example/versioninfo.json");
                }
                if (resp == null || !resp.IsSuccessStatusCode)
                {
                    resp = await http.GetAsync(proto + "://mirror.vendor-site.example/versioninfo.json");
                }
                if (resp == null || !resp.IsSuccessStatusCode)
                {
                    resp = await http.GetAsync(proto + "://update.downloads-site.example/versioninfo.json");
                }
                if (resp == null || !resp.IsSuccessStatusCode)
                {
                    resp = await http.GetAsync(proto + "://www.vendor-site.example/versioninfo.json");
                }
                if (resp != null && resp.IsSuccessStatusCode)
                {
                    atcVersion r = JsonConvert.DeserializeObject<SearchUpdatesDialog.atcVersion>(await resp.Content.ReadAsStringAsync());
                    updateInfo = r;
                    // A missing or empty version gives UpdateAvailable, and a string that Version
                    // cannot parse throws and gives Error. Versions compare component by
                    // component, so a file version equal to or lower than the running assembly's
                    // gives NoUpdate.
                    if (!string.IsNullOrEmpty(r.version))
                    {
                        if (new Version(r.version).CompareTo(System.Windows.Application.ResourceAssembly.GetName().Version) <= 0)
                        {
                            ret = atcUpdateCheckResult.NoUpdate;
                            return ret;
                        }
                    }
                    ret = atcUpdateCheckResult.UpdateAvailable;
                }
            }
            catch (Exception) { ret = atcUpdateCheckResult.Error; }
            return ret;
        }
    }
}
