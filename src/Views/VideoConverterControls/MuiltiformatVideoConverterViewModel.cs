/*
 * Backs a dialog that converts several media files with one chosen conversion profile. Profiles
 * are loaded after construction on the current dispatcher, and any profile without a profilePath
 * is skipped. selectFile probes each file in parallel, attaches a thumbnail or an audio
 * placeholder, and adds the item to fragmentList on the UI thread. Every change to that list
 * renumbers the ids in list order and re-checks runConverter. runConverter turns each fragment
 * into one VideoConverterTask with a distinct output name and passes the list to
 * DialogHost.CloseDialogCommand.
 */
using MaterialDesignThemes.Wpf;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace aTubeCatcher.Views.VideoConverterControls
{
    internal class MuiltiformatVideoConverterViewModel : INotifyPropertyChanged
    {
        #region Private Member

        private string _defaultSavePath;

        private string _hintMessage;

        private VideoConversionProfile _selectedConversionProfile;

        #endregion Private Member

        #region Methods

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => { PropertyChanged?.Invoke(this, args); };
        }

        #endregion Methods

        #region Public Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Public Events

        #region Public Properties

        public ObservableCollection<VideoConversionProfile> profileList { get; set; }
        /// <summary>
        /// Order matters: the handler below keeps each item's id equal to its 1-based position.
        /// </summary>
        public ObservableCollection<MyLibraryItem> fragmentList { get; set; }

        public RelayCommand selectFile { get; set; }

        public RelayCommand runConverter { get; set; }

        public string defaultSavePath { get => _defaultSavePath; set => this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged()); }

        public string hintMessage { get => _hintMessage; set => this.MutateVerbose(ref _hintMessage, value, RaisePropertyChanged()); }
        public VideoConversionProfile selectedConversionProfile { get => _selectedConversionProfile; set => this.MutateVerbose(ref _selectedConversionProfile, value, RaisePropertyChanged()); }

        public RelayCommand showChangeFolderDialog { get; set; }

        #endregion Public Properties

        #region Public Constructors

        public MuiltiformatVideoConverterViewModel()
        {

            fragmentList = new ObservableCollection<MyLibraryItem>();
            profileList = new ObservableCollection<VideoConversionProfile>();

            // Queued on the constructing thread's dispatcher, so the profiles arrive after the
            // constructor returns and bindings see them through the ObservableCollection.
            Dispatcher.CurrentDispatcher?.InvokeAsync(() =>
            {
                VideoConverter.loadConversionProfilesXml("").ForEach(x =>
           {
               if (!string.IsNullOrEmpty(x.profilePath))
               {
                   profileList.Add(x);
               }
           });
                // Null when no profile qualifies, which makes getVideoConverterTask return null.
                selectedConversionProfile = profileList.FirstOrDefault();
            });

            defaultSavePath = Properties.Settings.Default.MyLibraryPath;

            showChangeFolderDialog = new RelayCommand(x =>
            {
                var folder = StorageManager.Open_SelectFolderDialog(defaultSavePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    defaultSavePath = folder;
                }
            }, null);


            var canceltoken = new CancellationTokenSource();

            selectFile = new RelayCommand(async x =>
                        {
                            // A non-null parameter must be a string array of paths; otherwise the
                            // file dialog supplies them, and a cancelled dialog yields null and
                            // adds nothing.
                            var files = x != null ? ((string[])x).ToList() : StorageManager.showGetFilesDialog()?.ToList();

                            if (files != null)
                            {
                                List<Task> taskList = new List<Task>();

                                Mouse.OverrideCursor = Cursors.Wait;
                                // Each file is probed on its own pool task, so the items are added
                                // in completion order and not in selection order.
                                files.ForEach(item => taskList.Add(Task.Run(async () =>
                                {
                                    var libitem = await new VideoConverter().getVideoInformation(item).ConfigureAwait(false);


                                    libitem.title = Path.GetFileName(item);
                                    libitem.localFilePath = item;
                                    // This id comes from the file's first position in the
                                    // selection, and it is overwritten when the item is added,
                                    // because the CollectionChanged handler renumbers the list.
                                    libitem.id = files.IndexOf(item) + 1;

                                    if (libitem.videoTrackCount >= 1)
                                    {
                                        await ThumbnailGenerator.loadThumbnail(canceltoken.Token, libitem).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        // Items without a video track get a fixed audio icon
                                        // instead of a generated thumbnail.
                                        var bitmap = new BitmapImage();
                                        bitmap.BeginInit();
                                        bitmap.UriSource = new Uri("pack://application:,,,/aTubeCatcher;component/Assets/images/audiofile.png");
                                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                        bitmap.EndInit();
                                        // Freezing lets a bitmap created on a pool thread be used
                                        // by the UI thread.
                                        bitmap.Freeze();
                                        libitem.thumbnailSource = bitmap;
                                    }
                                    // ObservableCollection changes must happen on the UI thread
                                    // that owns the bound view.
                                    Application.Current?.Dispatcher?.Invoke(() =>
                                    {
                                        fragmentList.Add(libitem);
                                    });
                                })));

                                // The cursor and command state are updated only after every file
                                // has been probed.
                                await Task.WhenAll(taskList);

                                runConverter.RaiseCanExecuteChanged();

                                Mouse.OverrideCursor = null;
                            }

                            // The hint is also set when the dialog was cancelled, if earlier files
                            // are already in the list.
                            if (fragmentList.Count > 0)
                            {
                                hintMessage = Properties.Resources.DragAndDropFilesToOrder;
                            }
                        }, x => true);

            runConverter = new RelayCommand(x =>
            {
                var taskList = getVideoConverterTask();

                // The list goes to DialogHost.CloseDialogCommand as its parameter; a null list is
                // passed along unchanged.
                DialogHost.CloseDialogCommand.Execute(taskList, null);
            }, x => (fragmentList?.Count >= 1));


            defaultSavePath = Properties.Settings.Default.MyLibraryPath;
            fragmentList.CollectionChanged += FragmentList_CollectionChanged;
        }

        private void FragmentList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Positions count from 1: if B finishes before A and C, the list B, A, C gets ids
                // 1, 2, 3. This handler also runs after reordering or removal.
                int index = 1;
                foreach (var item in fragmentList)
                {
                    item.id = index;
                    index++;
                }

                runConverter?.RaiseCanExecuteChanged();
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Returns null without a profile; otherwise it returns one task per fragment, in list
        /// order, each holding only the source path.
        /// </summary>
        private List<VideoConverterTask> getVideoConverterTask()
        {
            if (selectedConversionProfile == null) { return null; }

            List<VideoConverterTask> output = new List<VideoConverterTask>();


            foreach (var item in fragmentList)
            {
                VideoConverterTask task = new VideoConverterTask()
                {
                    inputFilesEx = new List<MyLibraryItem> { new MyLibraryItem() },
                    outputFileExtension = selectedConversionProfile.getProfileFormat(),
                };

                task.inputFilesEx[0].localFilePath = item.localFilePath;

                // Each output keeps its source file name with the profile extension, in the save
                // folder, and is given a unique name if that file already exists; a number is added
                // when an earlier item of this list already has that name.
                task.outputFile = StorageManager.getUniqueFileName(System.IO.Path.Combine(defaultSavePath, System.IO.Path.GetFileNameWithoutExtension(item.localFilePath) + $".{task.outputFileExtension}"));
                // Two sources named a.mp4 from different folders, with an mp4 profile: the first
                // keeps a.mp4, and the second matches it case-insensitively and becomes "a
                // (1).mp4", then "a (2).mp4" if needed.
                for (int i = 1; output.Any(o => string.Equals(o.outputFile, task.outputFile, StringComparison.OrdinalIgnoreCase)); i++)
                {
                    task.outputFile = StorageManager.getUniqueFileName(System.IO.Path.Combine(defaultSavePath, System.IO.Path.GetFileNameWithoutExtension(item.localFilePath) + $" ({i}).{task.outputFileExtension}"));
                }
                // Reuses the fragment's thumbnail or audio icon as the task's preview.
                task.mediaPreview = item.thumbnailSource;
                task.conversionProfile = selectedConversionProfile;
                task.status = VideoConverterTask.VideoConverterStatus.waiting;

                output.Add(task);
            }

            return output;
        }

        #endregion Private Methods
    }
}
