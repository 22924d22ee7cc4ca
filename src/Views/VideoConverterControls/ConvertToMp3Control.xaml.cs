/*
 * Lets the user queue files and turn them into MP3 conversion tasks. The view builds its own view
 * model, and files arrive from a constructor argument, a drop routed through the Add Files
 * button's command, or a file-open dialog. Each batch of added files also moves the save folder to
 * the last file's directory. Profiles come from the "\\MP3" profile set, and the first one is
 * preselected. Running the converter builds one VideoConverterTask per queued file and passes the
 * list to the DialogHost close command, so whoever opened the dialog receives the tasks as its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using aTubeCatcher.Properties;

namespace aTubeCatcher.Views.VideoConverterControls
{
    /// <summary>
    /// Lógica de interacción para ConvertToMp3Control.xaml
    /// </summary>
    public partial class ConvertToMp3Control : UserControl
    {
        /// <summary>
        /// Runs the parameterless constructor first, so DataContext already holds the view model
        /// here. Only a state whose type is exactly string[] is inserted; any other state leaves
        /// the list empty.
        /// </summary>
        public ConvertToMp3Control(object state) : this()
        {
            //llamado desde un drop de ficheros
            //UserControl hijo
            if (state != null && this.DataContext != null && state.GetType() == typeof(String[]))
            {
                if (this.DataContext is ConvertToMp3ControlViewModel)
                    (this.DataContext as ConvertToMp3ControlViewModel).insertFilesInList((String[])state);
            }
        }

        public ConvertToMp3Control()
        {
            InitializeComponent();
            this.DataContext = new ConvertToMp3ControlViewModel();
        }

        private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The folder text is wrapped in quotes so a path with spaces reaches Explorer as
                // one argument. A failed launch is ignored.
                Process.Start("explorer", "\"" + this.carpeta.Text + "\"");
            }
            catch (Exception)
            {
            }
        }


        private void formatosLista_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // FileDrop data is a string[] of paths. Routing it through the button's command
                // makes a drop and the button share loadFilestoList. A drop with no file list
                // yields null, and the command then opens the file dialog instead.
                String[] files = (String[])e.Data.GetData(DataFormats.FileDrop);
                if (this.btnAddFiles.Command != null) this.btnAddFiles.Command.Execute(files);
            }
            catch (Exception)
            {
            }
        }
    }


    class ConvertToMp3ControlViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One static image shared as the preview of every task. The pack URI loads it from the
        /// application's resources.
        /// </summary>
        static BitmapImage audioIcon = new BitmapImage(new Uri(@"pack://application:,,,/aTubeCatcher;component/Assets/images/audiofile.png"));

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Wraps PropertyChanged in a delegate so MutateVerbose can raise change notifications for
        /// this object.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return (args) => this.PropertyChanged?.Invoke(this, args);
        }

        #region variables y propiedades
        /// <summary>
        /// Bound list of queued files. The run command's can-execute reads its Count, so the
        /// converter stays disabled while it is empty.
        /// </summary>
        public ObservableCollection<System.IO.FileInfo> files { get; set; }
        public List<VideoConversionProfile> profiles { get; set; }

        #region comandos
        public RelayCommand addFilesCommand { get; set; }
        #endregion comandos

        private String _defaultSavePath;
        public String defaultSavePath
        {
            get { return _defaultSavePath; }
            set => this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged());
        }

        public RelayCommand removeItemFromList { get; set; }
        public RelayCommand runConverter { get; set; }
        public RelayCommand showChangeFolderDialog { get; set; }

        private VideoConversionProfile _converterProfileSelected;
        public VideoConversionProfile converterProfileSelected
        {
            get { return _converterProfileSelected; }
            set => this.MutateVerbose(ref _converterProfileSelected, value, RaisePropertyChanged());
        }
        #endregion variables y propiedades


        public ConvertToMp3ControlViewModel()
        {
            #region comandos
            this.showChangeFolderDialog = new RelayCommand((x) =>
            {
                var newPath = StorageManager.Open_SelectFolderDialog(this.defaultSavePath);
                if (!String.IsNullOrEmpty(newPath))
                    this.defaultSavePath = newPath;
            }, null);
            // Can-execute is always true; loadFilestoList decides between the passed paths and the
            // dialog.
            this.addFilesCommand = new RelayCommand((x) => { loadFilestoList(x); }, (x) => { return true; });
            #endregion comandos

            this.files = new ObservableCollection<System.IO.FileInfo>();
            try
            {
                // If loading throws, profiles and the selected profile stay null, and tasks built
                // later carry a null profile.
                this.profiles = VideoConverter.loadConversionProfilesXml("\\MP3");
                this.converterProfileSelected = this.profiles.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ConvertToMp3ControlViewModel.initProfiles() : {ex.Message}");
            }
            // Starts from the library path; insertFilesInList overwrites it whenever files are
            // added.
            this.defaultSavePath = Settings.Default.MyLibraryPath;

            this.removeItemFromList = new RelayCommand((x) =>
            {
                try
                {
                    // A parameter that is not a FileInfo throws on the cast and is ignored.
                    // Removing an item that is not in the list changes nothing.
                    this.files.Remove((FileInfo)x);
                }
                catch (Exception)
                {
                }
            },
                (x) => { return true; });

            // The tasks are built only when the command runs, from the files and profile selected
            // at that moment.
            this.runConverter = new RelayCommand((x) => { MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(createConversionTasks(), null); },
                (x) => { return files.Count > 0; });
        }

        private List<VideoConverterTask> createConversionTasks()
        {
            List<VideoConverterTask> tasks = new List<VideoConverterTask>();

            //por cada FileInfo creo una tarea del convertidor
            foreach (var file in files)
            {
                var vct = new VideoConverterTask();
                vct.conversionProfile = this.converterProfileSelected;
                // Each task gets a list with a single input item that holds the source path.
                vct.inputFilesEx = new List<MyLibraryItem>();
                vct.inputFilesEx.Add(new MyLibraryItem());
                vct.inputFilesEx[0].localFilePath = file.FullName;
                vct.outputFileExtension = "MP3";
                vct.mediaPreview = ConvertToMp3ControlViewModel.audioIcon;
                // The output keeps the input name with an .mp3 extension in the save folder;
                // getUniqueFileName is used so an existing file of the same name is not targeted,
                // and a number is added when an earlier file of this list already has that name.
                vct.outputFile = StorageManager.getUniqueFileName(System.IO.Path.Combine(this.defaultSavePath, System.IO.Path.ChangeExtension(file.Name, "mp3")));
                // Worked case, assuming getUniqueFileName returns its input unchanged: queuing
                // a.mp4 and a.avi from one folder gives a.mp3 for the first. For the second, a.mp3
                // is already taken in tasks, so i=1 gives "a (1).mp3". The comparison ignores
                // case.
                for (int i = 1; tasks.Any(t => string.Equals(t.outputFile, vct.outputFile, StringComparison.OrdinalIgnoreCase)); i++)
                {
                    vct.outputFile = StorageManager.getUniqueFileName(System.IO.Path.Combine(this.defaultSavePath, System.IO.Path.GetFileNameWithoutExtension(file.Name) + $" ({i}).mp3"));
                }

                // Every task starts in the waiting state.
                vct.status = VideoConverterTask.VideoConverterStatus.waiting;
                tasks.Add(vct);
            }
            return tasks;
        }


        /// <summary>
        /// A null or empty array changes nothing, including the save path. Paths are not checked
        /// for duplicates, so the same file added twice gets two tasks, the second with a numbered
        /// output name.
        /// </summary>
        public void insertFilesInList(String[] _files)
        {
            if (_files != null && _files.Length > 0)
            {
                foreach (String file in _files)
                {
                    this.files.Add(new System.IO.FileInfo(file));
                }

                //actualizar el path de destino
                defaultSavePath = files[files.Count - 1].DirectoryName;
            }
        }

        private void loadFilestoList(Object state)
        {
            // The type check is exact, so any other state, such as a List<string> or null, falls
            // through to the dialog.
            if (state != null && state.GetType() == typeof(String[]))
            {
                insertFilesInList((String[])state);
            }
            else
            {
                // insertFilesInList ignores a null or empty result, so a dialog that returns no
                // files leaves the list unchanged.
                String[] _files = StorageManager.showGetFilesDialog();
                insertFilesInList(_files);
            }
        }
    }
}
