/*
 * Main window view model: it builds the list of tool tabs and the side and tool menus. Menu
 * commands either open dialogs in a named DialogHost or find the downloader tab's
 * DownloaderViewModel and call into it. Each change of selectedTabIndex goes through
 * addIndexToHistory, which keeps a back/forward list that MovePrevCommand and MoveNextCommand
 * walk. Theme and colour choices are applied through the App object and saved in Settings. A
 * thread-pool timer checks for updates and pushes the status text and icon back through the
 * dispatcher. The constructor must create the navigation commands before the first tab selection,
 * because recording history raises their CanExecuteChanged.
 */
using aTubeCatcher.Models;
using aTubeCatcher.Properties;
using aTubeCatcher.Views;
using CaptureManagerToCSharpProxy;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace aTubeCatcher.ViewModels
{
    /// <summary>
    /// Exposes bindable state through PropertyChanged. Every setter passes the delegate from
    /// RaisePropertyChanged to MutateVerbose.
    /// </summary>
    internal class MainWindowViewModel : INotifyPropertyChanged
    {
        private readonly PaletteHelper _paletteHelper = new PaletteHelper();
        /// <summary>
        /// Theme changes are delegated to the running App instance, cast once when the view model
        /// is created.
        /// </summary>
        private App thisApp = (App)Application.Current;
        /// <summary>
        /// Position of the current tab inside _navHistory. It starts at 0, matching the single
        /// entry seeded in the constructor.
        /// </summary>
        private int _navIndex;
        /// <summary>
        /// Kept in a field so the update timer stays referenced for as long as the view model
        /// lives.
        /// </summary>
        private System.Threading.Timer _timerSearchForUpdates;
        private bool _updateavailable;
        private AppItem _SelectedItem;
        private SolidColorBrush _foreGroundColor;
        private PackIconKind _updateIconKind;
        private RelayCommand _DownloadAndReinstall;
        private bool _searchinfForUpdates;
        private string _versioningMessage;
        private int _selectedTabIndex;
        private bool _isDarkMode;
        private Visibility _isCastingButtonVisible;
        /// <summary>
        /// Ordered tab indexes the user has visited. It is seeded with 0 in the constructor, so it
        /// is never empty while commands run.
        /// </summary>
        private Collection<int> _navHistory = new Collection<int>();
        /// <summary>
        /// Stored as an int and cast to ColorTheme when the setter applies it.
        /// </summary>
        private int _selectedColor;
        public bool updateAvailable
        {
            get => _updateavailable;
            set { this.MutateVerbose(ref _updateavailable, value, RaisePropertyChanged()); }
        }

        public AppItem SelectedItem
        {
            get
            { return _SelectedItem; }
            set
            { this.MutateVerbose(ref _SelectedItem, value, RaisePropertyChanged()); }
        }

        public SolidColorBrush updateIconforeGroundColor
        {
            get { return _foreGroundColor; }
            set { this.MutateVerbose(ref _foreGroundColor, value, RaisePropertyChanged()); }
        }

        public PackIconKind updateIconKind
        {
            get { return _updateIconKind; }
            set { this.MutateVerbose(ref _updateIconKind, value, RaisePropertyChanged()); }
        }

        public RelayCommand DownloadAndReinstall
        {
            get { return _DownloadAndReinstall; }
            set { this.MutateVerbose(ref _DownloadAndReinstall, value, RaisePropertyChanged()); }
        }



        /// <summary>
        /// Tab list, where each Content is a view. A tab's index here is the value that
        /// selectedTabIndex and the navigation history hold.
        /// </summary>
        public ObservableCollection<AppItem> appItems { get; }
        /// <summary>
        /// Side menu entries. Their commands run later and read appItems at that time, so it does
        /// not matter that appItems is assigned after this list is built.
        /// </summary>
        public ObservableCollection<AppItem> menuItems { get; }
        public ObservableCollection<AppItem> toolMenuItems { get; }
        public RelayCommand VisitWebSite { get; }


        /// <summary>
        /// Records a tab selection the way a browser records pages. If the cursor is at the end and
        /// the value differs from the current entry, the value is appended. If the cursor is behind
        /// the end, the forward entries are dropped first. For example, with history [0,2,4] and
        /// _navIndex 1, selecting 3 removes 4 and gives [0,2,3] with _navIndex 2. A value equal to
        /// the current entry adds nothing.
        /// </summary>
        private void addIndexToHistory(int indexValue)
        {
            try
            {
                //do not add if is the same as _navHistory[_navIndex] objects
                if (_navHistory.Count - 1 == _navIndex && indexValue != _navHistory[_navIndex])
                {
                    _navHistory.Add(indexValue);
                    _navIndex = _navHistory.Count - 1;
                }
                else if (_navIndex < _navHistory.Count - 1 && _navHistory[_navIndex] != indexValue)
                {
                    int t_lastIndex = _navHistory.Count - 1;
                    // Removes entries from the end until the last remaining one is the current
                    // entry. This discards the forward branch.
                    while (_navIndex != t_lastIndex)
                        _navHistory.RemoveAt(t_lastIndex--);
                    _navHistory.Add(indexValue);
                    _navIndex = _navHistory.Count - 1;
                }
                // Both commands' can-execute checks read _navIndex and _navHistory, so the buttons
                // are refreshed after every call, even when nothing was added.
                MoveNextCommand.RaiseCanExecuteChanged();
                MovePrevCommand.RaiseCanExecuteChanged();
            }
            catch (Exception) { }
        }

        public RelayCommand searchUpdates { get; }
        public RelayCommand InstallUpdate { get; set; }
        public RelayCommand MovePrevCommand { get; }
        public RelayCommand MoveNextCommand { get; }
        public bool searchingForUpdates
        {
            get => _searchinfForUpdates;
            set { this.MutateVerbose(ref _searchinfForUpdates, value, RaisePropertyChanged()); }
        }
        public string versioningMessage
        {
            get => _versioningMessage;
            set { this.MutateVerbose(ref _versioningMessage, value, RaisePropertyChanged()); }
        }
        public int selectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                this.MutateVerbose(ref _selectedTabIndex, value, RaisePropertyChanged());
                // When MovePrev or MoveNext set this property, they have already moved _navIndex
                // to the entry holding this value. Both branches therefore see an equal value, and
                // the history is left unchanged.
                addIndexToHistory(value);
            }
        }
        public RelayCommand setDarkMode { get; }
        public bool isDarkMode
        {
            get => _isDarkMode;
            set { this.MutateVerbose(ref _isDarkMode, value, RaisePropertyChanged()); }
        }
        public Visibility isCastingButtonVisible
        {
            get => _isCastingButtonVisible;
            set { this.MutateVerbose(ref _isCastingButtonVisible, value, RaisePropertyChanged()); }
        }

        public int selectedColor
        {
            get
            {
                return _selectedColor;
            }
            set
            {
                this.MutateVerbose(ref _selectedColor, value, RaisePropertyChanged());
                // The colour is applied together with the current isDarkMode value, so isDarkMode
                // needs to be loaded before this setter first runs.
                setColor((ColorTheme)value);
            }
        }

        /// <summary>
        /// Applies the colour theme through the App and persists it. If this throws, the new value
        /// is still kept in _selectedColor.
        /// </summary>
        private void setColor(ColorTheme colorTheme)
        {
            try
            {
                thisApp.setColorTheme(colorTheme, isDarkMode);
                Settings.Default.ColorTheme = (int)colorTheme;
                Settings.Default.Save();
            }
            catch (Exception) { }
        }

        public MainWindowViewModel()
        {
            try
            {
                // The casting button starts hidden.
                isCastingButtonVisible = Visibility.Hidden;
                // Opens the update search dialog in the host identified as "MainWindowRootDialog".
                searchUpdates = new RelayCommand((object x) =>
                {
                    //show dialog update..
                    DialogHost.Show(new SearchUpdatesDialog(), "MainWindowRootDialog");
                });
                InstallUpdate = new RelayCommand((object x) =>
                {
                    //show update dialog
                    DialogHost.Show(new DownloadUpdateDialog(), "MainWindowRootDialog");
                });
                // Same dialog as InstallUpdate, exposed under a separate bindable property.
                DownloadAndReinstall = new RelayCommand((object x) =>
                {
                    DialogHost.Show(new DownloadUpdateDialog(), "MainWindowRootDialog");
                });

                // Seeding with tab 0 means the final selectedTabIndex = 0 in this constructor
                // matches the current entry, so no duplicate is added.
                _navHistory.Add(0);

                // The parameter is cast to string. Only a well-formed absolute URI is handed to
                // StorageManager.Open_WithExplorer; anything else is ignored, and a non-string
                // parameter ends in the catch.
                VisitWebSite = new RelayCommand(async (object x) =>
                {
                    try
                    {
                        string website = ((string)x);
                        if (Uri.IsWellFormedUriString(website, UriKind.Absolute))
                            StorageManager.Open_WithExplorer(website);
                    }
                    catch (Exception) { }
                });

                //load the Settings
                isDarkMode = Settings.Default.DarkTheme;
                // Runs after isDarkMode is loaded because this setter calls setColor, which reads
                // isDarkMode. This also saves the colour setting back.
                selectedColor = Settings.Default.ColorTheme;

                // The command parameter must be a bool. The theme is applied first, then stored in
                // isDarkMode and saved to Settings.
                setDarkMode = new RelayCommand((object x) =>
                {
                    thisApp.setDarkTheme((bool)x);
                    isDarkMode = (bool)x;
                    Settings.Default.DarkTheme = isDarkMode;
                    Settings.Default.Save();
                });


                //navigation history
                MovePrevCommand = new RelayCommand((object x) =>
                {
                    try
                    {
                        if (_navIndex > 0)
                        {

                            // Moves the cursor back one entry, then selects the tab stored there.
                            selectedTabIndex = _navHistory[--_navIndex];
                        }
                    }
                    catch (Exception) { }
                }, (object x) => { return _navIndex < 1 ? false : true; });

                MoveNextCommand = new RelayCommand((object x) =>
                {
                    try
                    {
                        // Moves the cursor forward one entry, then selects that tab. The range is
                        // guarded by the can-execute check below.
                        selectedTabIndex = _navHistory[++_navIndex];
                    }
                    catch (Exception) { }
                }, (object x) =>
                {
                    // Going forward is allowed only when there are at least two entries and the
                    // cursor is not on the last one. With 3 entries, _navIndex 1 gives true and
                    // _navIndex 2 gives false.
                    return _navHistory?.Count > 1 ? _navIndex < _navHistory?.Count - 1 : false;
                });
                

                //add commands
                menuItems =
                [
                    new AppItem()
                    { IconKind = "Vacuum", Name = Resources.ClearTheDownloadsList, 
                        Command = new RelayCommand(async (object x) =>
                        {
                            try
                            {
                                // Finds the first tab whose view is a DownloaderView with a
                                // DownloaderViewModel DataContext, clears its list, and stops.
                                foreach (var item in appItems)
                                {
                                    if (item.Content is DownloaderView dv)
                                    {
                                        var dataContext = dv.DataContext as DownloaderViewModel;
                                        if (dataContext != null)
                                        {
                                            await dataContext.resetDownloadsList().ConfigureAwait(false);
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }
                        })
                    },

                    //the other new download options need to be included inside MainWindow so user can use it while not being on the downloader tab.
                    new AppItem()
                    { IconKind = "Calendar", Name = Resources.ScheduleNewDownload, Command = new RelayCommand(async(object x)=>
                        {
                            try
                            {
                                // Waits until the schedule dialog closes.
                                await DialogHost.Show(new DialogScheduleDownload() { }, "MainWindowRootDialog");
                            }
                            catch (Exception) { }
                        })
                    },

                    new AppItem()
                    {IconKind="FileSearch", Name = Resources.OpenTorrentFile, Command = new RelayCommand(async(object x)=>
                        {
                            try
                            {

                                // Uses the same search for the downloader tab's view model as the
                                // clear command. A null argument is passed to loadTorrentFile.
                                foreach (var item in appItems)
                                {
                                    if (item.Content is DownloaderView dv)
                                    {
                                        var dataContext = dv.DataContext as DownloaderViewModel;
                                        if (dataContext != null)
                                        {
                                            dataContext.loadTorrentFile(null).ConfigureAwait(false);
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ) { }
                        })
                    },

                    new AppItem()
                    {IconKind="File", Name=Resources.LoadLinksFromTextFile, Command = new RelayCommand(async(object x)=>
                        {
                            try
                            {
                                foreach (var item in appItems)
                                {
                                    if (item.Content is DownloaderView dv)
                                    {
                                        var dataContext = dv.DataContext as DownloaderViewModel;
                                        if (dataContext != null)
                                        {
                                            // Same lookup as above, handing null to loadTxtFile.
                                            dataContext.loadTxtFile(null).ConfigureAwait(false);
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ) { }
                        })
                    },

                    new AppItem()
                    {IconKind="PlaylistEdit", Name = Resources.ConversionProfilesEditor,Command = new RelayCommand(async(object x)=>
                        {
                            try
                            {
                                // Opens the conversion profile editor in the main window's dialog
                                // host.
                                await DialogHost.Show(new ProfileEditor(),"MainWindowRootDialog");
                            }
                            catch (Exception) { }
                        })
                    },

                    new AppItem()
                    { IconKind= "Qrcode", Name = Resources.ShareFileWithMyMobileDevice,
                        Command = new RelayCommand(async(object x)=>
                        {
                            try
                            {
                                // The file picker runs through Task.Run. Only the first returned
                                // path is used, and the QR share dialog opens only if that file
                                // exists.
                                var getFiles = await Task.Run(()=>StorageManager.showGetFilesDialog());
                                if(getFiles is not null)
                                {
                                    var theFile = getFiles.FirstOrDefault();
                                    if(theFile is not null)
                                    {
                                        if(File.Exists(theFile))
                                            await DialogHost.Show(new QRShareFile(theFile), "MainWindowRootDialog");
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    )},

                    new AppItem()
                    { IconKind = "History",Name = Resources.DownloadHistory,
                        Command = new RelayCommand(async(object x)=>{
                            try
                            {
                                foreach (var item in appItems)
                                {
                                    if (item.Content is DownloaderView dv)
                                    {
                                        var dataContext = dv.DataContext as DownloaderViewModel;
                                        if (dataContext != null)
                                        {
                                            // Same downloader lookup, opening its history dialog
                                            // with a null argument.
                                            dataContext.showHistoryDialog(null);
                                            break;
                                        }
                                    }
                                }

                            }
                            catch (Exception) { }
                        })
                    },
                ];

                toolMenuItems = 
                [ 
                    new AppItem()
                    {IconKind="Settings",Name=Resources.GeneralSettings, Command = new RelayCommand(async (object x)=>{
                            try
                            {
                                // General settings open in the host identified as "RootDialog",
                                // not "MainWindowRootDialog" like the other entries.
                                await DialogHost.Show(new GeneralSettings(), "RootDialog").ConfigureAwait(false);
                            }
                            catch (Exception) { }
                        })
                    },

                    new AppItem()
                    {IconKind="HandsPray",Name = Resources.Donate,Command = new RelayCommand(async (object x)=>{
                            try
                            {
                                // Goes through VisitWebSite, so the same absolute-URI check
                                // applies before the page is opened.
                                VisitWebSite?.Execute("https://www.videotool.example/donate?o=app");
                            }
                            catch (Exception) { }
                        })
                    },
                ];

                // Each tab is added in its own try block. A view that throws while being
                // constructed is skipped, and the tabs after it move down one index.
                appItems = new ObservableCollection<AppItem>();
                //add media downloader
                try
                {
                    // The downloader is added first, so it is tab 0 when its view constructs
                    // successfully.
                    appItems.Add(new AppItem()
                    {
                        Content = new DownloaderView(),
                        Name = Resources.VideoAndTorrentDownloader,
                        IconKind = "TrayArrowDown",
                        SelectedIcon = (PackIconKind)6918,
                        UnselectedIcon = (PackIconKind)6918
                    });

                }
                catch (Exception) { }

                //media library
                try
                {
                    appItems.Add(new AppItem()
                    {
                        Content = new MyLibrary(),
                        Name = Resources.MyMediaLibrary,
                        IconKind = "FolderHome",
                        SelectedIcon = (PackIconKind)3160,
                        UnselectedIcon = (PackIconKind)3160
                    });
                }
                catch (Exception) { }


                //add video converter
                try
                {
                    appItems.Add(new AppItem()
                    {
                        Content = new VideoConverterView(),
                        Name = Resources.VideoConverter,
                        IconKind = "Autorenew",
                        SelectedIcon = (PackIconKind)674,
                        UnselectedIcon = (PackIconKind)674
                    });

                }
                catch (Exception) { }

                //screen recorder
                try
                {
                    // This is the only tab shown that also sets LongName.
                    appItems.Add(new AppItem()
                    {
                        Content = new ScreenRecorderView(),
                        Name = Resources.ScreenRecorder,
                        LongName = Resources.HighPerformanceScreenRecorder,
                        IconKind = "Television",
                        SelectedIcon = (PackIconKind)6628,
                        UnselectedIcon = (PackIconKind)6628
                    });
                }
                catch (Exception) { }

                //audio capturer
                try
                {
                    appItems.Add(new AppItem()
                    {
                        Content = new AudioCaptureView(),
                        Name = Resources.AudioRecorder,
                        IconKind = "Microphone",
                        SelectedIcon = (PackIconKind)4564,
                        UnselectedIcon = (PackIconKind)4564
                    });
                }
                catch (Exception) { }

                //cam capturer
                try
                {
                    appItems.Add(new AppItem()
                    {
                        Content = new DeviceCapturerView(),
                        Name = Resources.CameraRecorder,
                        IconKind = "Camera",
                        SelectedIcon = (PackIconKind)1341,
                        UnselectedIcon = (PackIconKind)1341
                    });
                }
                catch (Exception) { }

                // Selecting tab 0 finds the seeded history entry equal, so only the navigation
                // commands' can-execute state is refreshed.
                selectedTabIndex = 0;
            }
            catch (Exception) { }
            // The timer first fires after dueTime, 4000 ms, and then once per updateCheckInterval.
            int updateCheckInterval = 24 * 60 * 60 * 1000; // 1 day in milliseconds
            int dueTime =  4000; // Wait before first execution
            // The callback runs on a thread-pool thread, so changes to the status properties are
            // marshalled through Application.Current.Dispatcher.Invoke.
            _timerSearchForUpdates = new System.Threading.Timer(async (state) =>
            {
                try
                {
                    //if its been a while since last update check, do it now..
                    var timeSinceLastUpdateCheck = DateTime.Now.Subtract(Settings.Default.LastUpdateCheck);
                    // The searching state is shown only when at least one day has passed since the
                    // last recorded check. The check below runs on every tick either way.
                    if (timeSinceLastUpdateCheck.TotalDays >= 1)
                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            searchingForUpdates = true;
                            versioningMessage = Resources.SearchingUpdates;
                        });

                    var updateCheckResult = await SearchUpdatesDialog.isUpdateAvailable().ConfigureAwait(false);
                    // Only the UpdateAvailable result sets the flag. Both an error and any other
                    // result leave it false.
                    updateAvailable = updateCheckResult == SearchUpdatesDialog.atcUpdateCheckResult.UpdateAvailable ? true : false;
                    await Task.Delay(1000).ConfigureAwait(true);
                    if (updateAvailable == true)
                    {
                        // Built with the running assembly version and the version reported in
                        // SearchUpdatesDialog.updateInfo.
                        string msg = $" {Resources.ThereIsAnUpdate} {Application.ResourceAssembly.GetName().Version.ToString()} → {SearchUpdatesDialog.updateInfo.version}";
                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            // Answering Yes runs InstallUpdate, which opens the download dialog.
                            // Answering No shows an informational message. After either answer,
                            // the status icon turns into a yellow flag and shows the version
                            // message.
                            if (MessageBox.Show(Resources.PleaseInstallTheLastUpdate, Resources.ThereIsAnUpdate, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                                InstallUpdate?.Execute(null);
                            else
                                MessageBox.Show(Resources.UpdatesMessage, Resources.Update, MessageBoxButton.OK, MessageBoxImage.Information);
                            updateIconKind = PackIconKind.FlagOutline;
                            updateIconforeGroundColor = System.Windows.Media.Brushes.Yellow;
                            searchingForUpdates = false;
                            versioningMessage = msg;
                        });
                    }
                    else
                    {
                        // The check time is saved only when no update was found and the check did
                        // not fail. A pending update or an error keeps the old timestamp, so the
                        // next check still counts as overdue.
                        if (updateCheckResult != SearchUpdatesDialog.atcUpdateCheckResult.Error)
                        {
                            Settings.Default.LastUpdateCheck = DateTime.Now;
                            Settings.Default.Save();
                        }

                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            searchingForUpdates = false;
                            // Shows the plain current version, the same text that the constructor
                            // sets at startup.
                            versioningMessage = " " + Resources.Version + " " + Application.ResourceAssembly.GetName().Version.ToString();
                        });
                    }
                }
                catch (Exception) { }
            }, null, dueTime, updateCheckInterval);


            // The initial status icon, colour and version text are set after the timer is created,
            // but the timer's first tick only comes 4 seconds later.
            updateIconKind = (PackIconKind)1692;
            updateIconforeGroundColor = System.Windows.Media.Brushes.Green;
            versioningMessage = " " + Resources.Version + " " + Application.ResourceAssembly.GetName().Version.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns a delegate that raises PropertyChanged for this instance with whatever arguments
        /// MutateVerbose supplies.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return delegate (PropertyChangedEventArgs args)
            {
                this.PropertyChanged?.Invoke(this, args);
            };
        }
    }
}
