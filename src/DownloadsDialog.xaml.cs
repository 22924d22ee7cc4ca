/*
 * Shows the per-download options dialog for one MediaInfo and writes the user's choices back into
 * that object as they are made: video format and optional separate audio track, conversion
 * profile, speed limit, live-stream length and container, subtitles and target folder. The
 * constructor sets up the static and instance settings before InitializeComponent, picks a default
 * format, and wires list and combo events afterwards. With DataContext = this, the bound property
 * setters push changes to mediaInfo. Several option fields are static, so conversion, speed-limit
 * and similar settings carry over to the next dialog in the same process. Once the dialog is
 * loaded, a one-second timer counts down and then presses Download unless auto-selection is turned
 * off; Download and Cancel both stop it and close the enclosing DialogHost.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Application = System.Windows.Application;
using System.IO;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher
{
    /// <summary>
    /// Interaction logic for DownloadsDialog.xaml
    /// </summary>
    public partial class DownloadsDialog : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Static, like the other static fields here, so the profile list is loaded only once per
        /// process and is then shared by every dialog.
        /// </summary>
        private static List<VideoConversionProfile> _videoConversionProfiles;
        private static VideoConversionProfile _selectedVideoConversionProfile;
        private static bool _enablePostConvert;
        private static bool _enableAudioSelector;
        private static bool _enableAutoSelection;
        private bool _showSubtitlesSelector;
        private static bool _enableSpeedLimit;
        /// <summary>
        /// Starts at 1, which becomes 1048576 once the speed limit is enabled (value times
        /// 1024*1024).
        /// </summary>
        private static double _myspeedLimit= 1;
        private static bool _noRecordLimit;
        private DateTime _maxRecordingTime;
        /// <summary>
        /// Index in listaDeFormatos of the format the constructor picked; FormatosLista_Loaded
        /// italicizes the row at this index, and it stays 0 when no default is found.
        /// </summary>
        private int defaultFormat;
        private MediaUrl _selectedFormat;
        private MediaUrl _selectedAudioFormat;
        private static bool _enableDeletePostConvertSource;
        
        public List<VideoConversionProfile> videoConversionProfiles {
            get => _videoConversionProfiles;
            set
            {
                this.MutateVerbose(ref _videoConversionProfiles, value,  RaisePropertyChanged());
            }
        }
        
        public VideoConversionProfile selectedVideoConversionProfile {
            get => _selectedVideoConversionProfile;
            set
            { 
                // Writes the profile into mediaInfo whether or not enablePostConvert is on;
                // toggling enablePostConvert later re-applies or clears it.
                this.MutateVerbose(ref _selectedVideoConversionProfile, value,  RaisePropertyChanged());
                if (mediaInfo != null)
                    mediaInfo.outputProfile = value;
            }
        }

        public bool enablePostConvert {
            get => _enablePostConvert;
            set
            {
                this.MutateVerbose(ref _enablePostConvert, value,  RaisePropertyChanged());
                if (mediaInfo != null)
                    mediaInfo.outputProfile = value? _selectedVideoConversionProfile: null;                
            }
        }

        public bool enableAudioSelector
        {
            get => _enableAudioSelector;
            set
            {
                this.MutateVerbose(ref _enableAudioSelector, value,  RaisePropertyChanged());
            }
        }

        public bool enableAutoSelector
        {
            get => _enableAutoSelection;
            set
            {
                this.MutateVerbose(ref _enableAutoSelection, value,  RaisePropertyChanged());
                // The countdown starts or stops with this flag; DownloadsDialog_Loaded sets it to
                // true when the dialog appears.
                if (value)
                {
                    setAutoselectionTimer(enableAutoSelection: true);
                }
                else
                {
                    setAutoselectionTimer(enableAutoSelection: false);
                }
            }
        }

        public MediaInfo mediaInfo
        {
            get;
            set;
        }

        public bool showSubtitlesSelector
        {
            get => _showSubtitlesSelector;
            set
            {
                this.MutateVerbose(ref _showSubtitlesSelector, value,  RaisePropertyChanged());
            }
        }

        public double myspeedLimit
        {
            get => _myspeedLimit;
            set
            {
                this.MutateVerbose(ref _myspeedLimit, value, RaisePropertyChanged());
                if (mediaInfo != null)
                    mediaInfo.speedLimit = (long)(value * (1024*1024));
            }
        }

        public bool enableSpeedLimit
        {
            get => _enableSpeedLimit;
            set
            {
                this.MutateVerbose(ref _enableSpeedLimit, value, RaisePropertyChanged());
                if (mediaInfo != null)
                    mediaInfo.speedLimit = value ? (long)(_myspeedLimit * (1024*1024)) : 0;
            }
        }

        public bool noRecordLimit {
            get => _noRecordLimit;
            set
            {
                this.MutateVerbose(ref _noRecordLimit, value, RaisePropertyChanged());
                // True leaves the recording limit at 0 ms; clearing the flag restores the duration
                // held in _maxRecordingTime.
                if (mediaInfo != null)
                    if (value)
                    {
                        mediaInfo.maxLiveStreamRecordingTimeMs = 0;
                    }
                    else
                    {
                        setLiveStreamRecordingTime();
                    }
            }
        }

        public DateTime maxRecordingTime {
            get => _maxRecordingTime;
            set
            {
                this.MutateVerbose(ref _maxRecordingTime, value, RaisePropertyChanged());
                // Runs even while noRecordLimit is true, so picking a time then replaces the 0
                // written by noRecordLimit.
                setLiveStreamRecordingTime();
            }
        }

        public MediaUrl selectedFormat
        {
            get => _selectedFormat;
            set
            {
                this.MutateVerbose(ref _selectedFormat, value, RaisePropertyChanged());
            }
        }

        public MediaUrl selectedAudioFormat
        {
            get => _selectedAudioFormat;
            set
            {
                this.MutateVerbose(ref _selectedAudioFormat, value, RaisePropertyChanged());

            }
        }

        public bool enableDeletePostConvertSource
        {
            get => _enableDeletePostConvertSource;
            set
            {
                this.MutateVerbose(ref _enableDeletePostConvertSource, value, RaisePropertyChanged());
                if (mediaInfo != null)
                    mediaInfo.deleteSrcAfterConvert = value;
            }
        }

        public bool insertSubtitlesInVideo
        {
            // Reads and writes mediaInfo.subtitles directly with no null check, so bindings to it
            // need mediaInfo and its subtitles to be set. The field is passed by ref so
            // MutateVerbose can assign it in place.
            get => mediaInfo.subtitles.insertIntoVideo;
            set
            {
                this.MutateVerbose(ref mediaInfo.subtitles.insertIntoVideo, value, RaisePropertyChanged());

            }
        }

        /// <summary>
        /// Keeps only the time of day of _maxRecordingTime: it is formatted as HH:mm:ss and parsed
        /// back, so 00:00:35 gives 35000 ms and 01:30:00 gives 5400000 ms. Any parse failure writes
        /// 0, and nothing happens without mediaInfo.
        /// </summary>
        private void setLiveStreamRecordingTime()
        {
            if (mediaInfo != null)
                try
                {
                    mediaInfo.maxLiveStreamRecordingTimeMs = (long)TimeSpan.Parse(_maxRecordingTime.ToString("HH:mm:ss")).TotalMilliseconds;
                }
                catch(Exception)
                {
                    mediaInfo.maxLiveStreamRecordingTimeMs = 0;
                }

        }


        /// <summary>
        /// Same collection object as mediaInfo.fileURL; it serves as the format list's ItemsSource.
        /// </summary>
        ObservableCollection<MediaUrl> listaDeFormatos;
        private ObservableCollection<MediaUrl> _formatosAudio;
        public bool IsCanceled;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<MediaUrl> formatosAudio
        {
            get => _formatosAudio;
            set
            {
                this.MutateVerbose(ref _formatosAudio, value, RaisePropertyChanged());
            }
        }
        /// <summary>
        /// Until the first timer tick, the label shows the plain AutoSelectIn text with no count.
        /// </summary>
        private string _autoselectLabel = Properties.Resources.AutoSelectIn;
        public string autoselectLabel
        {
            get => _autoselectLabel;
            set
            {
                this.MutateVerbose(ref _autoselectLabel, value, RaisePropertyChanged());

            }
        }

        

        /// <summary>
        /// Seconds left in the countdown; it is decremented on the timer's thread-pool thread.
        /// </summary>
        int _autoselectionTimeRemaining = 0;
         /// <summary>
         /// Created on the first enable and then reused; disabling only parks it with
         /// Timeout.Infinite.
         /// </summary>
         Timer timerAutoSelection = null;
        /// <summary>
        /// Everything before InitializeComponent runs while the controls do not exist yet, so only
        /// properties and mi are touched until then.
        /// </summary>
        public DownloadsDialog(MediaInfo mi)
        {
            mediaInfo = mi;
            this.DataContext = this;
            try
            {
                
                // If the load fails or returns an empty list, the lookups below throw into the
                // empty catch. For example, an empty list makes _videoConversionProfiles[0] throw.
                if (_videoConversionProfiles == null)
                    _videoConversionProfiles = VideoConverter.loadConversionProfilesXml(String.Empty);

                // A profile already on mi is matched by name against the loaded list and turns
                // conversion on. Otherwise the static selection from an earlier dialog is kept if
                // there is one.
                if (mi.outputProfile != null )
                {
                    _selectedVideoConversionProfile = _videoConversionProfiles.FirstOrDefault(x => x.profileName == mi.outputProfile.profileName);
                    enablePostConvert = true;
                }
                // Fallbacks are, in order: the first profile whose name contains MP4 (a
                // case-sensitive IndexOf), then the first profile in the list.
                if (_selectedVideoConversionProfile == null)
                    _selectedVideoConversionProfile = _videoConversionProfiles.FirstOrDefault(x => x.profileName.IndexOf("MP4")>=0);
                if (_selectedVideoConversionProfile == null)
                    _selectedVideoConversionProfile = _videoConversionProfiles[0];
            }
            catch(Exception) { }

            // enablePostConvert and enableSpeedLimit are static, so a choice made in an earlier
            // dialog is copied onto this mi here.
            if (enablePostConvert)
            {
                mi.outputProfile = _selectedVideoConversionProfile;
                mi.deleteSrcAfterConvert = _enableDeletePostConvertSource;
            }
            if (enableSpeedLimit)
            {
                mi.speedLimit = (long)((_myspeedLimit) * (1024 * 1024));
            }
            // The setter writes 35000 ms into mi, but noRecordLimit = true right after resets it
            // to 0. Each dialog therefore opens with no recording limit, and 35 seconds applies
            // only if the user clears noRecordLimit.
            if (mi.isLiveStream)
            {
                maxRecordingTime = DateTime.Parse("00:00:35");
            }
            noRecordLimit = true;

            InitializeComponent();

            // Checked and Unchecked share one handler because updateSelectedFormat reads IsChecked
            // itself.
            checkboxAudio.Checked += checkboxAudio_Checked;
            checkboxAudio.Unchecked +=checkboxAudio_Checked;
            // Entries whose RemoteSize is 0 get getUrlSize called before the list is shown.
            foreach (var m in mi.fileURL)
            {
                if (m.RemoteSize == 0)
                {
                    m.getUrlSize();
                }
            }
            
            listaDeFormatos = mi.fileURL ;

            formatosLista.ItemsSource = listaDeFormatos;

            formatosLista.Loaded += FormatosLista_Loaded;
            formatosLista.SelectionChanged += FormatosLista_SelectionChanged;
            // Audio-only candidates (audio without video), copied from the list as it stands at
            // this point.
            formatosAudio = new ObservableCollection<MediaUrl>(listaDeFormatos.Where(x => x.quality.hasAudio == true
                && x.quality.hasVideo == false));

            if (mediaInfo.isLiveStream)
            {
                // Preselects the container whose Tag equals the current file extension, ignoring
                // case. The handler is attached only afterwards, so this preselection does not run
                // LiveStreamFileFormat_SelectionChanged.
                if (!String.IsNullOrEmpty(mi.localFilePath))
                {
                    var ext = Path.GetExtension(mi.localFilePath).Trim();
                    foreach (ComboBoxItem item in LiveStreamFileFormat.Items)
                    {
                        if (String.Equals(item.Tag.ToString(), ext, StringComparison.OrdinalIgnoreCase))
                        {
                            LiveStreamFileFormat.SelectedItem = item;
                            break;
                        }
                    }
                }
                LiveStreamFileFormat.SelectionChanged += LiveStreamFileFormat_SelectionChanged;
            }


            if (mi.subtitles.items != null)
            {
                try
                {

                    if (mi.subtitles.items.Count() > 0)
                    {
                        // The handler is attached before SelectedItem is set, so the preselection
                        // runs setSubtitlesItem. That method stores the item only if the
                        // download-subtitles checkbox is already checked.
                        subtitlesCombo.Items.SortDescriptions.Add(new SortDescription("languageDisplayName", ListSortDirection.Ascending));
                        subtitlesCombo.ItemsSource = mi.subtitles.items;
                        subtitlesCombo.SelectionChanged += SubtitlesCombo_SelectionChanged;
                        // The language of the current culture is preselected; when none matches,
                        // nothing is selected and the user can still pick another language.
                        subtitlesCombo.SelectedItem = SubtitleManager.GetSubtitleItem(CultureInfo.CurrentCulture.Name, ref mi.subtitles.items);
                        showSubtitlesSelector = true;
                    }
                }
                catch(Exception)
                {

                }
            }


            // The folder box shows only the directory part of localFilePath.
            if (!String.IsNullOrEmpty(mi.localFilePath))
            {
                carpeta.Text = Path.GetDirectoryName(mi.localFilePath);
            }

            // The default format is searched in order. First comes formatId 22 (first match).
            // Otherwise 136 or 137 is used, with the last match in list order winning because that
            // loop does not break. Failing both, the first entry with both video and audio is
            // taken.
            bool formatFound = false;
            try
            {
                for (int n = 0; n < listaDeFormatos.Count; n++)
                {
                    if (listaDeFormatos[n].quality.formatId.Equals("22"))
                    {
                        formatFound = true;
                        defaultFormat = n;
                        selectedFormat = listaDeFormatos[n];
                        break;
                    }
                }
            }
            catch(Exception)
            {

            }

            try
            {
                if (!formatFound)
                {
                    for (int n = 0; n < listaDeFormatos.Count; n++)
                    {
                        if (listaDeFormatos[n].quality.formatId.Equals("136"))
                        {
                            formatFound = true;
                            defaultFormat = n;
                            selectedFormat = listaDeFormatos[n];
                        }

                        if (listaDeFormatos[n].quality.formatId.Equals("137"))
                        {
                            formatFound = true;
                            defaultFormat = n;
                            selectedFormat = listaDeFormatos[n];
                        }

                        // Only this second pass picks a separate audio format (formatId 140); when
                        // a 22 entry was found, selectedAudioFormat is left null here.
                        if (listaDeFormatos[n].quality.formatId.Equals("140"))
                        {
                            selectedAudioFormat = listaDeFormatos[n];
                        }
                    }
                }
            }
            catch(Exception)
            {

            }
            // If this also finds nothing, selectedFormat stays null and defaultFormat stays 0.
            if (!formatFound)
            {
                //just find the first video with audio
                for (int n = 0; n < listaDeFormatos.Count; n++)
                {
                    if (listaDeFormatos[n].quality.hasVideo == true && listaDeFormatos[n].quality.hasAudio == true)
                    {
                        defaultFormat = n;
                        selectedFormat = listaDeFormatos[n];
                        break;
                    }
                }
            }

            // The countdown starts from Loaded rather than from the constructor, so it does not
            // run before the dialog is shown.
            Loaded += DownloadsDialog_Loaded;


        }

        private void DownloadsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            enableAutoSelector = true;
        }

        /// <summary>
        /// Enabling resets the count from DefaultTimeOutForDownloadsDialog and starts the timer
        /// with no delay and a one-second period; disabling only parks it. With a setting of 10,
        /// the immediate first tick shows 09. The tenth tick, about nine seconds later, reaches 0
        /// and presses Download.
        /// </summary>
        private void setAutoselectionTimer(bool enableAutoSelection)
        {
            try
            {
                if (enableAutoSelection)
                {
                    _autoselectionTimeRemaining = Properties.Settings.Default.DefaultTimeOutForDownloadsDialog;
                    timerAutoSelection ??= new Timer((state) =>
                        {
                            _autoselectionTimeRemaining--;
                            autoselectLabel = Properties.Resources.AutoSelectIn + " " + _autoselectionTimeRemaining.ToString("D2") + " " + Properties.Resources.Seconds.ToLower();
                            if (_autoselectionTimeRemaining <= 0)
                            {
                                try
                                {
                                    // The timer callback runs off the UI thread, so the click
                                    // handler that closes the dialog is run synchronously on the
                                    // application dispatcher.
                                    Application.Current?.Dispatcher?.Invoke(() =>
                                    {
                                        DownloadButton_Click(null, null);
                                    });
                                    setAutoselectionTimer(enableAutoSelection: false);
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }
                        ,
                    null,
                    Timeout.Infinite, Timeout.Infinite);  
                    timerAutoSelection?.Change(TimeSpan.Zero, TimeSpan.FromSeconds(1)); // every 1 second
                }
                else
                {
                    timerAutoSelection?.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Scrolls the default format into view, then polls every 10 ms until the item containers
        /// exist, because ContainerFromIndex returns null before that. The row at defaultFormat is
        /// then italicized, and a virtualized row with no container is skipped by the pattern
        /// match.
        /// </summary>
        private async void FormatosLista_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedFormat != null)
                    formatosLista.ScrollIntoView(selectedFormat);
            }
            catch (Exception)
            {

            }

            try
            {
                ListView listView = sender as ListView;
                while (listView.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    await Task.Delay(10);
                }
                if (listView.ItemContainerGenerator?.ContainerFromIndex(defaultFormat) is ListViewItem lbi)
                {
                    lbi.FontStyle = FontStyles.Italic;
                }
            }
            catch (Exception)
            {

            }
        }

        private void SubtitlesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            setSubtitlesItem();
        }

        /// <summary>
        /// The separate-audio selector is offered only when the chosen format has no audio track
        /// and at least one audio-only format exists. SelectedIndex is stored as -1 when nothing is
        /// selected.
        /// </summary>
        private void FormatosLista_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                enableAudioSelector = selectedFormat?.quality.hasAudio == false && formatosAudio.Count > 0;
                updateSelectedFormat();
                mediaInfo.selectedIndexFileURL = formatosLista.SelectedIndex;
            }
            catch (Exception)
            {
                Console.WriteLine("FormatosLista_SelectionChanged() thrown exception");
            }

        }

        /// <summary>
        /// Opens the WinForms folder picker at the current folder when that folder exists. A chosen
        /// folder that cannot be written to is replaced by the default storage folder after a
        /// warning. The path is applied only when the picker was not cancelled, and the file name
        /// is kept: C:\a\clip.mp4 with a pick of D:\b gives D:\b\clip.mp4.
        /// </summary>
        public void showChangeFolder()
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new();
                folderBrowserDialog.Description = Properties.Resources.SaveDownloadsTo;
                if (System.IO.Directory.Exists(carpeta.Text))
                    folderBrowserDialog.SelectedPath = carpeta.Text;
                System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();

                var selPath = folderBrowserDialog.SelectedPath;
                if (System.IO.Directory.Exists(selPath))
                {
                    if(!StorageManager.CanWriteToDirectory(selPath))
                    {
                        System.Windows.MessageBox.Show(Properties.Resources.WindowsIsBlockingAccessToSelectedDownloadsFolder + "\n\n" + selPath + "\n\n" + Properties.Resources.PleaseSelectADifferentFolderToSaveYourDownloads, Properties.Resources.WindowsControlledFolderError, MessageBoxButton.OK, MessageBoxImage.Warning);
                        selPath = StorageManager.getStorageDefaultFolder();
                    }
                    if (result != System.Windows.Forms.DialogResult.Cancel)
                    {
                        carpeta.Text = selPath;
                        mediaInfo.localFilePath =System.IO.Path.Combine(selPath,System.IO.Path.GetFileName(mediaInfo.localFilePath));
                    }
                }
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
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// A null SelectedItem clears outputProfile; an item of another type throws, and the error
        /// is only logged.
        /// </summary>
        private void ProfilesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                mediaInfo.outputProfile = (VideoConversionProfile)ProfilesCombo.SelectedItem;
            }
            catch(Exception ex) 
            {
                Console.WriteLine("ProfilesCombo_SelectionChanged Error: "+ex.Message);
            }
        }

        private void checkboxDownloadSubtitles_Click(object sender, RoutedEventArgs e)
        {
            setSubtitlesItem();
        }

        /// <summary>
        /// The combo and the checkbox both call this, so whichever the user changes last, mediaInfo
        /// holds the combo's item only while the checkbox is checked, and default(SubtitleItem)
        /// otherwise.
        /// </summary>
        private void setSubtitlesItem()
        {
            try
            {
                if (subtitlesCombo.SelectedItem is SubtitleItem && checkboxDownloadSubtitles.IsChecked.GetValueOrDefault())
                {
                    mediaInfo.subtitles.selectedItem = (SubtitleItem)subtitlesCombo.SelectedItem;
                }
                else
                {
                    mediaInfo.subtitles.selectedItem = default(SubtitleItem);
                }
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Returns a callback that reads PropertyChanged only when invoked, so subscribers added
        /// later still receive notifications; each MutateVerbose call in this class passes it.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Replaces the extension of localFilePath with the item's Tag; for example, clip.ts with a
        /// Tag of .mkv becomes clip.mkv.
        /// </summary>
        private void LiveStreamFileFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (LiveStreamFileFormat.SelectedItem is ComboBoxItem item)
                {
                    mediaInfo.localFilePath = Path.ChangeExtension(mediaInfo.localFilePath, item.Tag.ToString());
                }
            }
            catch(Exception)
            {

            }
        }

        private void checkboxAudio_Checked(object sender, RoutedEventArgs e)
        {
            updateSelectedFormat();
        }

        private void formatosAudioCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateSelectedFormat();
        }

        /// <summary>
        /// Stores the format ids in mediaInfo.selectedFormats. It stores two ids, video then audio
        /// (e.g. 136 and 140), when the chosen format lacks audio, an audio format is chosen and
        /// the audio checkbox is checked. Otherwise it stores one id, or an empty array when no
        /// format is selected.
        /// </summary>
        private void updateSelectedFormat()
        {
            try
            {
                if (selectedFormat != null)
                    if (selectedAudioFormat != null && selectedFormat.quality.hasAudio == false && checkboxAudio.IsChecked.GetValueOrDefault())
                    {
                        mediaInfo.selectedFormats = new string[] { selectedFormat.quality.formatId, selectedAudioFormat.quality.formatId };
                    }
                    else
                        mediaInfo.selectedFormats = new string[] { selectedFormat.quality.formatId };
                else
                    mediaInfo.selectedFormats = new string[] { };
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Also invoked by the countdown with null arguments. The DialogHost result is the
        /// same-format checkbox value.
        /// </summary>
        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                setAutoselectionTimer(false);
                DialogHost.CloseDialogCommand.Execute(useSameFormatCheckBox.IsChecked.Value, null);
            }
            catch(Exception)
            {

            }


        }

        /// <summary>
        /// Closes with a null result, which a caller can tell apart from the bool passed by
        /// DownloadButton_Click.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                setAutoselectionTimer(false);
                DialogHost.CloseDialogCommand.Execute(null, null);
            }
            catch(Exception)
            {

            }


        }
    }
}
