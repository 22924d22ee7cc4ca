/*
 * Three WPF pieces live here: a delegate-backed command, an audio capture view and a casting
 * control. The audio view initializes its view model once on load, then turns the selected
 * encoder, source, stream and media type into a query for encoder modes whose XML result feeds an
 * XmlDataProvider. The cast control shares one LibVLC instance, one renderer discoverer, one media
 * player and one renderer list across all instances through static fields. Discovery starts in the
 * background when the first instance is built, and found devices are added to the shared list on
 * the UI thread. Selecting a device plays the URL or path taken from mediaObject, so that field
 * must be set before a device is chosen, and player events are mirrored into bound properties.
 */
using aTubeCatcher.Properties;
using CaptureManagerToCSharpProxy.Interfaces;
using MaterialDesignThemes.Wpf;
using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;

namespace aTubeCatcher
{
    /// <summary>
    /// Forwards Execute and CanExecute to the delegates it was given. Subscribers to
    /// CanExecuteChanged are attached to CommandManager.RequerySuggested, so WPF re-queries the
    /// command whenever it re-evaluates input state, not only when RaiseCanExecuteChanged is
    /// called.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private Action<object> execute;

        private Func<object, bool> canExecute;

        public event EventHandler? CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action<object> execute, Func<object, bool>? canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object? parameter)
        {
            // A missing predicate means the command is always enabled; the parameter is passed on
            // unchanged and may be null.
            return canExecute == null || canExecute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            // This invalidates every command that relies on CommandManager, not just this
            // instance.
            CommandManager.InvalidateRequerySuggested();
        }

        public void Execute(object? parameter)
        {
            // The predicate is not checked here; direct callers that skip CanExecute still run the
            // action.
            execute(parameter);
        }
    }

    public partial class AudioCaptureView : UserControl
    {
        /// <summary>
        /// Copied from the view model after initialization; it stays null if initialization throws,
        /// and the encoder handler then does nothing.
        /// </summary>
        private IEncoderControl? mEncoderControl;

        private ISourceControl? mSourceControl;

        public AudioCaptureView()
        {
            InitializeComponent();
            // The view model is created before Loaded fires, because the load handler casts
            // DataContext to this type.
            DataContext = new AudioCaptureViewModel();
            Loaded += AudioCaptureView_Loaded;
        }

        private void M_AudioSourceMediaTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selected item that is not an XmlNode makes the cast throw; the exception is
            // swallowed, so the view model keeps its previous selection.
            try
            {
                ((AudioCaptureViewModel)DataContext).selectedAudioMediaType = (System.Xml.XmlNode?)m_AudioSourceMediaTypeComboBox.SelectedItem;
            }
            catch (Exception)
            {
            }
        }

        private void M_AudioStreamComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ((AudioCaptureViewModel)DataContext).selectedAudioSream = (System.Xml.XmlNode?)m_AudioStreamComboBox.SelectedItem;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loaded can fire again whenever the control re-enters the visual tree; unsubscribing at
        /// the end limits initialization to the first load.
        /// </summary>
        private void AudioCaptureView_Loaded(object? sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                ((AudioCaptureViewModel)DataContext).initCaptureControl();
                mEncoderControl = ((AudioCaptureViewModel)DataContext).mEncoderControl;
                mSourceControl = ((AudioCaptureViewModel)DataContext).mSourceControl;
            }
            catch (Exception)
            {
            }
            // Handlers are attached only after initialization, so selection changes raised earlier
            // never reach the view model or the encoder query.
            m_AudioStreamComboBox.SelectionChanged += M_AudioStreamComboBox_SelectionChanged;
            m_AudioSourceMediaTypeComboBox.SelectionChanged += M_AudioSourceMediaTypeComboBox_SelectionChanged;
            m_AudioEncodersComboBox.SelectionChanged += m_AudioEncodersComboBox_SelectionChanged;
            // This runs even when initialization threw, because the exception is caught above, so
            // the wait cursor is always cleared.
            Mouse.OverrideCursor = null!;
            Loaded -= AudioCaptureView_Loaded;
        }

        /// <summary>
        /// Needs four valid selections: encoder CLSID, source symbolic link, stream index and media
        /// type index. If any is missing or cannot be parsed, the method returns silently and the
        /// encoder mode list keeps its old contents.
        /// </summary>
        private void m_AudioEncodersComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mEncoderControl == null)
            {
                return;
            }
            System.Xml.XmlNode xmlNode = m_AudioEncodersComboBox.SelectedItem as System.Xml.XmlNode;
            if (xmlNode == null)
            {
                return;
            }
            System.Xml.XmlAttribute xmlAttribute = xmlNode.Attributes["CLSID"];
            if (xmlAttribute == null || !Guid.TryParse(xmlAttribute.Value, out var encoderClsid))
            {
                return;
            }
            xmlNode = (m_AudioSourceComboBox!.SelectedItem as System.Xml.XmlNode);
            if (xmlNode == null)
            {
                return;
            }
            // Either the video or the audio capture symbolic link attribute is accepted; the first
            // match is used.
            xmlAttribute = xmlNode.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value") as System.Xml.XmlAttribute;
            if (xmlAttribute == null)
            {
                return;
            }
            string symbolicLink = xmlAttribute.Value;
            xmlNode = (m_AudioStreamComboBox!.SelectedItem as System.Xml.XmlNode);
            if (xmlNode == null)
            {
                return;
            }
            xmlAttribute = xmlNode.SelectSingleNode("@Index") as System.Xml.XmlAttribute;
            // Index is parsed as uint, so a value such as "-1" or an empty string fails TryParse
            // and ends the method.
            if (xmlAttribute == null || !uint.TryParse(xmlAttribute.Value, out var streamIndex))
            {
                return;
            }
            xmlNode = (m_AudioSourceMediaTypeComboBox!.SelectedItem as System.Xml.XmlNode);
            if (xmlNode == null)
            {
                return;
            }
            xmlAttribute = xmlNode.SelectSingleNode("@Index") as System.Xml.XmlAttribute;
            if (xmlAttribute == null || !uint.TryParse(xmlAttribute.Value, out var mediaTypeIndex))
            {
                return;
            }
            if (mSourceControl == null)
            {
                return;
            }
            object ppMediaType = null!;
            // The boolean result of this call is not checked; whatever ppMediaType holds is passed
            // on to the encoder query.
            mSourceControl.getSourceOutputMediaType(symbolicLink, streamIndex, mediaTypeIndex, out ppMediaType);
            if (mEncoderControl.getMediaTypeCollectionOfEncoder(ppMediaType, encoderClsid, out var pXmlMediaTypeCollection))
            {
                // ResourceDictionary returns null for a missing key, so the check below covers an
                // absent provider.
                XmlDataProvider? xmlDataProvider = (XmlDataProvider)base.Resources["XmlAudioEncoderModeProvider"];
                if (xmlDataProvider == null)
                {
                    return;
                }
                XmlDocument xmlDocument = new XmlDocument();
                // Malformed XML makes LoadXml throw, and nothing in this handler catches it.
                xmlDocument.LoadXml(pXmlMediaTypeCollection);
                // Replacing the document makes controls bound to this provider refresh with the
                // new mode list.
                xmlDataProvider.Document = xmlDocument;
            }
        }

        /// <summary>
        /// The dialog opens at the current folder only if that folder exists. The text changes only
        /// when the dialog is not cancelled and the chosen path exists; any exception is swallowed.
        /// </summary>
        public void showChangeFolder()
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog.Description = "Please select output folder";
                if (Directory.Exists(carpeta.Text))
                {
                    folderBrowserDialog.SelectedPath = carpeta.Text;
                }
                if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.Cancel && Directory.Exists(folderBrowserDialog.SelectedPath))
                {
                    carpeta.Text = folderBrowserDialog.SelectedPath;
                }
            }
            catch (Exception)
            {
            }
        }

        private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The path is wrapped in quotes so a folder name containing spaces reaches
                // explorer as a single argument.
                Process.Start("explorer", "\"" + carpeta.Text + "\"");
            }
            catch (Exception)
            {
            }
        }

        private void ChangeFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                showChangeFolder();
                // The current text is saved whether or not the dialog changed it, so cancelling
                // saves the old folder again.
                Properties.Settings.Default.MyLibraryPath = carpeta.Text;
                Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }
    }

    public partial class CastWindow : UserControl, INotifyPropertyChanged, IComponentConnector
    {
        /// <summary>
        /// These static fields are shared by all CastWindow instances: one LibVLC, one player and
        /// one discoverer per process.
        /// </summary>
        private static LibVLCSharp.Shared.LibVLC _libVLC;

        private static LibVLCSharp.Shared.MediaPlayer _mediaPlayer;

        public static ObservableCollection<LibVLCSharp.Shared.RendererItem> rendererItems { get; set; }

        public RelayCommand PausePlayMP { get; set; }

        public RelayCommand StopMP { get; set; }

        public object? mediaObject;

        private static LibVLCSharp.Shared.RendererDiscoverer _rendererDiscoverer;

        /// <summary>
        /// Set before initialization starts, so if initialization throws a VLCException the flag
        /// stays true and later instances do not try again.
        /// </summary>
        private static volatile bool VLCInitialized;

        private float _playerPosition;

        private string _playButtonIcon;

        private string _mediaLength;

        private string _mediaTime;

        private CastingDialogMode _dialogMode;

        private string _castingDeviceName;

        public event PropertyChangedEventHandler? PropertyChanged;

        public CastWindow()
        {
            dialogMode = CastingDialogMode.DeviceFinder;
            // All CastWindows share one collection: discovery runs once and reports each renderer
            // only once. The XAML binds to the static property path.
            rendererItems ??= new ObservableCollection<LibVLCSharp.Shared.RendererItem>();
            playButtonIcon = "Play";
            // Both commands are always enabled; their handlers return early while no player
            // exists.
            PausePlayMP = new RelayCommand(PausePlayMedia, (object param) => true);
            StopMP = new RelayCommand(StopMedia, (object param) => true);
            // DataContext is set before InitializeComponent, so XAML bindings resolve against this
            // instance's properties from the start.
            DataContext = this;
            InitializeComponent();
            // Runs for every new instance, but only the first call does any work because of
            // VLCInitialized.
            DiscoverChromecasts();
        }

        private void StopMedia(object x)
        {
            // The player is created only in StartCasting, so stop and pause do nothing until a
            // cast has begun.
            if (_mediaPlayer == null)
            {
                return;
            }
            try
            {
                // Stop runs on a pool thread, and the dialog closes right away without waiting for
                // it to finish.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    _mediaPlayer.Stop();
                });
                DialogHost.CloseDialogCommand?.Execute(true, null);
            }
            catch (Exception)
            {
            }
        }

        private void PausePlayMedia(object x)
        {
            if (_mediaPlayer == null)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The choice is made when the work item runs: it pauses only media that is playing
                // and can be paused. Anything else, such as paused or stopped media, gets Play.
                if (_mediaPlayer.CanPause && _mediaPlayer.IsPlaying)
                {
                    _mediaPlayer.Pause();
                }
                else
                {
                    _mediaPlayer.Play();
                }
            });
        }

        /// <summary>
        /// Returns a delegate bound to this instance that raises PropertyChanged with whatever
        /// arguments it is given.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return delegate (PropertyChangedEventArgs args)
            {
                this.PropertyChanged?.Invoke(this, args);
            };
        }

        /// <summary>
        /// Updated from the player's PositionChanged event; the slider handler sends a new value
        /// back to the player.
        /// </summary>
        public float playerPosition
        {
            get
            {
                return _playerPosition;
            }
            set
            {
                this.MutateVerbose(ref _playerPosition, value, RaisePropertyChanged());
            }
        }

        public string playButtonIcon
        {
            get
            {
                return _playButtonIcon;
            }
            set
            {
                this.MutateVerbose(ref _playButtonIcon, value, RaisePropertyChanged());
            }
        }

        public string mediaLength
        {
            get
            {
                return _mediaLength;
            }
            set
            {
                this.MutateVerbose(ref _mediaLength, value, RaisePropertyChanged());
            }
        }

        public string mediaTime
        {
            get
            {
                return _mediaTime;
            }
            set
            {
                this.MutateVerbose(ref _mediaTime, value, RaisePropertyChanged());
            }
        }

        public CastingDialogMode dialogMode
        {
            get
            {
                return _dialogMode;
            }
            set
            {
                this.MutateVerbose(ref _dialogMode, value, RaisePropertyChanged());
            }
        }

        public string castingDeviceName
        {
            get
            {
                return _castingDeviceName;
            }
            set
            {
                this.MutateVerbose(ref _castingDeviceName, value, RaisePropertyChanged());
            }
        }

        /// <summary>
        /// The null checks only cover the case where discovery never started. The static field
        /// still refers to the disposed object afterwards.
        /// </summary>
        public void StopDiscoverer()
        {
            _rendererDiscoverer?.Stop();
            _rendererDiscoverer?.Dispose();
        }

        private void DiscoverChromecasts()
        {
            // Runs on the thread pool. The task's result, Start's return value or false after a
            // VLCException, is not read by the caller.
            Task.Run(() => {
                try
                {
                    if (!VLCInitialized)
                    {
                        VLCInitialized = true;
                        LibVLCSharp.Shared.Core.Initialize();
                        if (_libVLC == null)
                        {
                            _libVLC = new LibVLCSharp.Shared.LibVLC();
                        }
                        if (_rendererDiscoverer == null)
                        {
                            _rendererDiscoverer = new LibVLCSharp.Shared.RendererDiscoverer(_libVLC);
                        }
                        // Handlers are attached only once, during first initialization, so all
                        // instances share the same ItemAdded and ItemDeleted handlers.
                        _rendererDiscoverer.ItemAdded += RendererDiscoverer_ItemAdded;
                        _rendererDiscoverer.ItemDeleted += _rendererDiscoverer_ItemDeleted;
                        return _rendererDiscoverer.Start();
                    }
                }
                catch (LibVLCSharp.Shared.VLCException)
                {
                    return false;
                }
                // Reached when initialization has already run; the method then returns true
                // without starting anything.
                return VLCInitialized;
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        private void _rendererDiscoverer_ItemDeleted(object? sender, LibVLCSharp.Shared.RendererDiscovererItemDeletedEventArgs e)
        {
            try
            {
                Application.Current.Dispatcher?.InvokeAsync(delegate
                {
                    // Matches on the native reference rather than managed object identity. Single
                    // throws if no item or more than one item matches, and that happens inside the
                    // dispatcher callback, not inside this try.
                    rendererItems.Remove(rendererItems.Where((LibVLCSharp.Shared.RendererItem x) => x.NativeReference.Equals(e.RendererItem.NativeReference)).Single());
                });
            }
            catch (Exception)
            {
            }
        }

        private void RendererDiscoverer_ItemAdded(object? sender, LibVLCSharp.Shared.RendererDiscovererItemAddedEventArgs e)
        {
            _ = e.RendererItem.CanRenderVideo;
            _ = e.RendererItem.CanRenderAudio;
            // The renderer list is bound to the UI, so additions are made on the dispatcher thread
            // rather than the discoverer's thread.
            Application.Current.Dispatcher?.InvokeAsync(delegate
            {
                rendererItems.Add(e.RendererItem);
            });
        }

        /// <summary>
        /// Order of preference: a local file that exists, then, for a web download only, the source
        /// URL at its selected index. A live recording, a torrent's biggest completed file, a
        /// library item or a converted file is used only if the file exists; otherwise null.
        /// </summary>
        private string getMediaUrlFromObject()
        {
            if (mediaObject is WebDownloader)
            {
                if (File.Exists(((WebDownloader)mediaObject).fileInfo.localFilePath))
                {
                    return ((WebDownloader)mediaObject).fileInfo.localFilePath;
                }
                // For a web download with no local file, the URL at selectedIndexFileURL is used,
                // and an index outside fileURL throws.
                return ((WebDownloader)mediaObject).fileInfo.fileURL[((WebDownloader)mediaObject).fileInfo.selectedIndexFileURL].sourceUrl;
            }
            if (mediaObject is VLCDownloader vd && File.Exists(vd.fileInfo.localFilePath))
            {
                return vd.fileInfo.localFilePath;
            }
            if (mediaObject is TorrentDownloader td)
            {
                // Whatever GetBiggestCompletedFile returns is used directly, including null.
                return td.GetBiggestCompletedFile();
            }
            if (mediaObject is MyLibraryItem)
            {
                if (File.Exists(((MyLibraryItem)mediaObject).localFilePath))
                {
                    return ((MyLibraryItem)mediaObject).localFilePath;
                }
            }
            else if (mediaObject is VideoConverterTask && File.Exists(((VideoConverterTask)mediaObject).outputFile))
            {
                return ((VideoConverterTask)mediaObject).outputFile;
            }
            return null;
        }

        /// <summary>
        /// castingDeviceName is set before the URL is checked, so a null URL leaves the new device
        /// name shown while nothing plays. The player and its event handlers are created on the
        /// first cast only; later casts reuse the player and only change the renderer.
        /// </summary>
        private void StartCasting(ref LibVLCSharp.Shared.RendererItem renderOnItem)
        {
            if (renderOnItem == null)
            {
                return;
            }
            if (renderOnItem != null)
            {
                castingDeviceName = renderOnItem.Name;
                string url = getMediaUrlFromObject();
                if (url == null)
                {
                    return;
                }
                using LibVLCSharp.Shared.Media media = new LibVLCSharp.Shared.Media(_libVLC, new Uri(url));
                if (_mediaPlayer == null)
                {
                    _mediaPlayer = new LibVLCSharp.Shared.MediaPlayer(_libVLC);
                    _mediaPlayer.PositionChanged += _mediaPlayer_PositionChanged;
                    _mediaPlayer.TimeChanged += _mediaPlayer_TimeChanged;
                    _mediaPlayer.LengthChanged += _mediaPlayer_LengthChanged;
                    _mediaPlayer.Playing += _mediaPlayer_Playing;
                    _mediaPlayer.Paused += _mediaPlayer_Paused;
                    _mediaPlayer.Stopped += _mediaPlayer_Stopped;
                }
                // The renderer is set before Play, so the stream is sent to the chosen device
                // instead of playing locally.
                _mediaPlayer.SetRenderer(renderOnItem);
                _mediaPlayer.Play(media);
            }
        }

        private void _mediaPlayer_EncounteredError(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// Player events arrive on LibVLC threads. Bound properties are set directly here, while
        /// the main window is changed through the dispatcher.
        /// </summary>
        private void _mediaPlayer_Stopped(object? sender, EventArgs e)
        {
            try
            {
                playButtonIcon = "Play";
                Application.Current.Dispatcher.InvokeAsync(delegate
                {
                    // The casting button is hidden only when the main window's DataContext is a
                    // MainWindowViewModel; otherwise nothing changes.
                    if (Application.Current.MainWindow.DataContext is ViewModels.MainWindowViewModel)
                    {
                        ((ViewModels.MainWindowViewModel)Application.Current.MainWindow.DataContext).isCastingButtonVisible = Visibility.Hidden;
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        private void _mediaPlayer_Paused(object? sender, EventArgs e)
        {
            playButtonIcon = "Play";
        }

        private void _mediaPlayer_Playing(object? sender, EventArgs e)
        {
            try
            {
                playButtonIcon = "Pause";
                Application.Current.Dispatcher.InvokeAsync(delegate
                {
                    if (Application.Current.MainWindow.DataContext is ViewModels.MainWindowViewModel)
                    {
                        ((ViewModels.MainWindowViewModel)Application.Current.MainWindow.DataContext).isCastingButtonVisible = Visibility.Visible;
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        private void _mediaPlayer_LengthChanged(object? sender, LibVLCSharp.Shared.MediaPlayerLengthChangedEventArgs e)
        {
            try
            {
                // Milliseconds are formatted as hours, minutes and seconds, so 3,725,000 ms shows
                // as 01:02:05. The hh part is only the hour component, so 25 hours (90,000,000 ms)
                // shows as 01:00:00.
                mediaLength = TimeSpan.FromMilliseconds(e.Length).ToString("hh\\:mm\\:ss");
            }
            catch (Exception)
            {
            }
        }

        private void _mediaPlayer_TimeChanged(object? sender, LibVLCSharp.Shared.MediaPlayerTimeChangedEventArgs e)
        {
            try
            {
                mediaTime = TimeSpan.FromMilliseconds(e.Time).ToString("hh\\:mm\\:ss");
            }
            catch (Exception)
            {
            }
        }

        private void _mediaPlayer_PositionChanged(object? sender, LibVLCSharp.Shared.MediaPlayerPositionChangedEventArgs e)
        {
            // LibVLC reports position as a fraction of the media, from 0 to 1.
            playerPosition = e.Position;
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only when the selected item is a renderer. UnselectAll raises this event
            // again with no selection, which the check ignores, and it lets the same device be
            // picked again later.
            if (sender is System.Windows.Controls.ListView
                && ((System.Windows.Controls.ListView)sender).SelectedItem is LibVLCSharp.Shared.RendererItem)
            {
                LibVLCSharp.Shared.RendererItem renderer = (LibVLCSharp.Shared.RendererItem)((System.Windows.Controls.ListView)sender).SelectedItem;
                // The device dialog closes before casting starts, so a failed cast shows no
                // dialog.
                DialogHost.CloseDialogCommand?.Execute(true, null);
                StartCasting(ref renderer);
                ((System.Windows.Controls.ListView)sender).UnselectAll();
            }
        }

        private void Slider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            try
            {
                // The slider value is read on the UI thread before queuing, because WPF controls
                // cannot be read from a pool thread.
                float valor = (float)((System.Windows.Controls.Slider)sender).Value;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    _mediaPlayer.Position = valor;
                });
            }
            catch (Exception)
            {
            }
        }

    }
}
