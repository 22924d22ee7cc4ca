/*
 * Shares a local file with other devices on the network. The control works out a file path from
 * the object it is given and serves that file through a SimpleHttpServer on a free port of a local
 * IPv4 address. It shows the resulting address both as text and as a QR code. On load, the URL
 * builder stores the hash, IP and port in fields that the server start then reads, so the URL must
 * be built first. Progress reported by the server is moved to the UI thread to drive a progress
 * bar, and the server is stopped when the control unloads or OK is pressed.
 */
using aTubeCatcher.Properties;
using MaterialDesignThemes.Wpf;
using QRCoder;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace aTubeCatcher.Views
{
    /// <summary>
    /// Interaction logic for QRShareFile.xaml
    /// </summary>
    public partial class QRShareFile : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event ProgressChangedEventHandler ProgressChanged;
        /// <summary>
        /// Builds a callback that raises PropertyChanged with this control as sender; every
        /// property setter below hands it to MutateVerbose.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return (args =>
            {
                PropertyChanged?.Invoke(this, args);
            });
        }
        /// <summary>
        /// _localFileHash, _localIP and _localPort are filled by GenerateUrlWithHash and read when
        /// the server is created, so they hold values only after the URL has been built.
        /// </summary>
        string _localFileHash;
        string _localIP;
        int _localPort;
        /// <summary>
        /// Stays null when the state object is of no recognised kind or a given path string does
        /// not exist; Loaded then does nothing.
        /// </summary>
        string _LocalFilePath = null;
        public long _fileSize;
        public long FileSize
        {
            get { return _fileSize; }
            set
            {
                this.MutateVerbose(ref _fileSize, value, RaisePropertyChanged());
            }
        }
        public string _fileName;
        public string FileName
        {
            get { return _fileName; }
            set
            {
                this.MutateVerbose(ref _fileName, value, RaisePropertyChanged());
            }
        }
        string _PublicFileURL;
        public string PublicFileURL
        {
            get { return _PublicFileURL; }
            set
            {
                this.MutateVerbose(ref _PublicFileURL, value, RaisePropertyChanged());
            }
        }
        SimpleHttpServer server = null;
        private ImageSource _QRCode;
        public ImageSource QRCode
        {
            get { return _QRCode; }
            set
            {
                this.MutateVerbose(ref _QRCode, value, RaisePropertyChanged());
            }
        }

        /// <summary>
        /// The kind of state decides where the path comes from: a web or VLC download's recorded
        /// local path, the biggest completed file of a torrent, a conversion's output file, or a
        /// plain path string. Only the string case is checked for existence here; the others are
        /// checked when the control loads.
        /// </summary>
        public QRShareFile(object state)
        {
            InitializeComponent();
            this.DataContext = this;
            // Access file path of the object
            if (state is IGenericDownloader gf)
            {
                if (gf is WebDownloader wd)
                {
                    _LocalFilePath = wd.fileInfo.localFilePath;
                }
                if (gf is VLCDownloader vd)
                {
                    _LocalFilePath = vd.fileInfo.localFilePath;
                }
                if (gf is TorrentDownloader td)
                {
                    _LocalFilePath = td.GetBiggestCompletedFile();
                }
            }
            else if (state is VideoConverterTask cvt)
            {
                _LocalFilePath = cvt.outputFile;
            }
            else if (state is string file)
            {
                _LocalFilePath = file;
                if (!System.IO.File.Exists(_LocalFilePath))
                {
                    _LocalFilePath = null;
                }
            }
            // The server is set up in Loaded, so it starts only once the control is shown, and
            // Unloaded stops it.
            this.Unloaded += QRShareFile_Unloaded;
            this.Loaded += QRShareFile_Loaded;
        }




        private async void QRShareFile_Loaded(object sender, RoutedEventArgs e)
        {
            if (_LocalFilePath == null) { return; }
            try
            {
                // The file can vanish between construction and load. The URL is then never built,
                // and no server is started.
                if (System.IO.File.Exists(_LocalFilePath))
                {
                    this.FileName = System.IO.Path.GetFileName(_LocalFilePath);
                    this.FileSize = new System.IO.FileInfo(_LocalFilePath).Length;
                    this.PublicFileURL = GenerateUrlWithHash(_LocalFilePath);
                    this.QRCode = GenerateQRCode(this.PublicFileURL);
                }
                else
                {
                    return;
                }
                // The handler is attached before the event is passed on, because passing the event
                // passes its delegate list as it is at that moment; a handler added afterwards
                // would not reach the server.
                ProgressChanged += QRShareFile_ProgressChanged;
                server = new SimpleHttpServer(_LocalFilePath, _localFileHash, this.ProgressChanged);
                // Listens on the prefix built from the stored IP and port, which matches the host
                // and port of PublicFileURL. Any failure here or above is swallowed and leaves the
                // dialog without a running server.
                await server.StartAsync($"http://{_localIP}:{_localPort}/");
            }
            catch (Exception) { }
        }

        private void QRShareFile_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The server may report progress from another thread, so the update is marshalled onto
            // the control's dispatcher before the progress bar is touched.
            Dispatcher.Invoke(() =>
            {
                this.progressbar.Value = e.ProgressPercentage;
            });
        }

        private void QRShareFile_Unloaded(object sender, RoutedEventArgs e)
        {
            // server stays null when Loaded returned early or threw before creating it.
            if (server != null)
            {
                server.StopServer();
            }
        }

        private static ImageSource GenerateQRCode(string text)
        {


            // ECC level Q lets the code still scan with about a quarter of it damaged.
            // GetGraphic(20) draws each module 20 pixels wide, so a 29-module code gives a
            // 580-pixel bitmap before conversion.
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new QRCode(qrCodeData);
            using var qrCodeImage = qrCode.GetGraphic(20);

            return BitmapTools.BitmapToImageSource(qrCodeImage);
        }
        /// <summary>
        /// Picks the IP, hashes the path and takes a free port, storing all three for the server,
        /// and returns an http URL of host, port and /api/file/ followed by the hash. Throws when
        /// no address is found, which Loaded's catch absorbs.
        /// </summary>
        private string GenerateUrlWithHash(string resource)
        {
            string ipAddress = GetLocalIPAddress();
            if (string.IsNullOrEmpty(ipAddress))
            {
                throw new Exception("Unable to determine local IP address.");
            }
            string hash = GenerateHash(resource);
            this._localFileHash = hash;
            // The port is chosen now and reused for the server prefix in Loaded.
            int localPort = SimpleHttpServer.GetAvailablePort();
            this._localPort = localPort;
            this._localIP = ipAddress;
            return $"http://{ipAddress}:{localPort}/api/file/{hash}";
        }

        /// <summary>
        /// Walks every interface that is up and not loopback, and each IPv4 unicast address on it.
        /// The first address from which an outside TCP connection succeeds is returned at once.
        /// Otherwise the last address seen on an interface with DNS servers is used, and failing
        /// that the COMPUTERNAME environment variable, which may be null.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            string local_ipv4 = null;

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                        {
                            // Remembered as a fallback; later matches overwrite it, so the last
                            // such address wins.
                            if (ni.GetIPProperties().DnsAddresses.Count() > 0)
                            {
                                local_ipv4 = ip.Address.ToString();
                            }
                            // The connection test runs for each candidate address, so each address
                            // without connectivity adds the time of a failed connect.
                            if (TestInternetConnectivity(ip.Address))
                            {
                                return ip.Address.ToString();
                            }
                        }
                    }
                }
            }
            if (local_ipv4 != null) return local_ipv4;
            return Environment.GetEnvironmentVariable("COMPUTERNAME");
        }

        /// <summary>
        /// Binding to the given address with port 0 lets the system pick a local port while sending
        /// the connection out through that address. Any failure, including a timeout or a refused
        /// connection, returns false.
        /// </summary>
        private static bool TestInternetConnectivity(IPAddress ipAddress)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Bind(new IPEndPoint(ipAddress, 0));
                    socket.Connect("8.8.8.8", 53); // Attempt to connect to Google DNS as a test
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the path text, not the file contents, into 64 lowercase hex characters; each byte
        /// becomes two digits, so byte 10 becomes 0a. The same path always gives the same hash.
        /// </summary>
        private static string GenerateHash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                var stringBuilder = new StringBuilder();
                foreach (var b in hashBytes)
                {
                    stringBuilder.Append(b.ToString("x2"));
                }
                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Stops the server before closing the host dialog; errors from either step are ignored.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (server != null)
                {
                    server.StopServer();
                }
                DialogHost.CloseDialogCommand?.Execute(null, null);
            }
            catch (Exception) { }
        }

        private void progressbar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Both 0 and 100 show the indeterminate animation, while for example 45 shows a
            // determinate bar at 45. The flag is written only when it changes.
            bool indeterminate = (progressbar.Value == 100 || progressbar.Value == 0);
            if (progressbar.IsIndeterminate != indeterminate)
            {
                progressbar.IsIndeterminate = indeterminate;
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The tooltip opens right away below the clicked button and closes by itself
                // because StaysOpen is false.
                ToolTip tt = new ToolTip
                {
                    Content = aTubeCatcher.Properties.Resources.IfYouCantConnect,
                    PlacementTarget = sender as UIElement,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    HasDropShadow = true,
                    StaysOpen = false,
                    IsOpen = true
                };
            }
            catch (Exception) { }
        }
    }
}
