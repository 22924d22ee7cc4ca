/*
 * Queues video conversion jobs that come back from dialogs and runs at most three of them at a
 * time. Each command opens a control in the "RootDialog" host. When that dialog closes with a
 * List<VideoConverterTask>, its tasks are inserted at the top of conversionTasks. The collection's
 * change handler links new tasks to the converter's app item, creates or disposes the scheduling
 * timer, and brings the converter tab into view. Timer ticks are sent to the UI thread, where
 * tmrChecker starts waiting jobs; the delete command removes a job, stops it if it is running, and
 * can delete its output file.
 */
using aTubeCatcher.Models;
using aTubeCatcher.Views.VideoConverterControls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.ComponentModel;
using System.Threading;
using System.Collections.Specialized;
using System.Collections.Concurrent;

namespace aTubeCatcher.ViewModels
{
    class VideoConverterViewModel : INotifyPropertyChanged
    {

        #region Parallel jobs Automation

        /// <summary>
        /// Exists only while conversionTasks is non-empty: it is created on the first change that
        /// leaves items in the list and disposed when the list empties, so at most one instance
        /// runs.
        /// </summary>
        Timer? tmrVideoConverterTaskScheduler;
        #endregion


        #region Get/set object

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds a delegate that raises PropertyChanged with this view model as sender; the
        /// null-conditional call makes it a no-op when nothing is subscribed.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }

        private string _defaultSavePath;
        public string defaultSavePath
        {
            get => _defaultSavePath;
            set => this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged(), nameof(defaultSavePath));
        }

        #endregion

        /// <summary>
        /// Newest jobs sit first, because every dialog inserts at index 0; each add or remove also
        /// drives the timer lifecycle in ConversionTasks_CollectionChanged.
        /// </summary>
        public ObservableCollection<VideoConverterTask> conversionTasks { get; set; }

        public RelayCommand ShareWithMyMobileDevice { get; set; }
        public RelayCommand replaceChromaKey { get; set; }
        public RelayCommand convertToMP3 { get; set; }
        public RelayCommand resizeVideo { get; set; }
        public RelayCommand joinFiles { get; set; }
        public RelayCommand makeMeme { get; set; }
        public RelayCommand openFolderAndSelectFile { get; set; }
        public RelayCommand deleteSelectedJob { get; set; }
        public RelayCommand multiformatConverter { get; set; }
        public RelayCommand splitFiles { get; set; }


        /// <summary>
        /// Every command's can-execute returns true; the collection must be created before the
        /// CollectionChanged subscription further down.
        /// </summary>
        public VideoConverterViewModel()
        {

            // Each dialog command passes its command parameter to the dialog control as the
            // initial state.
            multiformatConverter = new RelayCommand(async x =>
            {
                await showMultiformatConverterDialog(x);

            }, x => true);

            replaceChromaKey = new RelayCommand(async x =>
            {
                await showReplaceChromaKeyDialog(x);
            }, x => true);

            splitFiles = new RelayCommand(async x =>
            {
                await showSplitFilesDialog(x);

            }, x => true);
            joinFiles = new RelayCommand(async x => { await showJoinFilesDialog(x); }, x => true);
            convertToMP3 = new RelayCommand(async x => { await showMP3Dialog(x); }, x => true);
            resizeVideo = new RelayCommand(async x =>
            {
                await showVideoResizeDialog(x);
            }, x => true);
            makeMeme = new RelayCommand(async x =>
            {
                await showMakeMemeDialog(x);
            }, x => true);







            conversionTasks = new ObservableCollection<VideoConverterTask>();

            // Yes removes the job and deletes its output file, No removes it but keeps the file,
            // and Cancel leaves everything as it is; Cancel is also the default button.
            deleteSelectedJob = new RelayCommand(async x =>
            {
                try
                {
                    MessageBoxResult answer = MessageBox.Show(Properties.Resources.AlsoDeleteFileFromDisk, Properties.Resources.DeleteFile, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                    if (answer == MessageBoxResult.Cancel) { return; }

                    VideoConverterTask task = x as VideoConverterTask;
                    // Removing first raises CollectionChanged, so the timer stops counting this
                    // job, and it is disposed if this was the last one, before the job is stopped.
                    conversionTasks.Remove(task);
                    if (task.status == VideoConverterTask.VideoConverterStatus.running)
                    {
                        task.Stop();
                        // Pauses briefly after stopping a running job, before its output file is
                        // checked and deleted below.
                        await Task.Delay(100);
                    }

                    if (answer == MessageBoxResult.Yes && File.Exists(task.outputFile))
                    {
                        File.Delete(task.outputFile);
                    }
                    task = null;
                }
                catch (Exception ex)
                {

                }
            }, x => true);





            conversionTasks.CollectionChanged += ConversionTasks_CollectionChanged;




        }
        /// <summary>
        /// The closing handler ignores a null parameter and any parameter whose exact runtime type
        /// is not List&lt;VideoConverterTask&gt;. Inserting each task at index 0 reverses the
        /// returned order: [A, B, C] ends up as C, B, A at the top.
        /// </summary>
        private async Task showMP3Dialog(object state)
        {

            try
            {
                await DialogHost.Show(new ConvertToMp3Control(state), "RootDialog", delegate (object sender, DialogClosingEventArgs args)
                {
                    if (args.Parameter == null) { return; }
                    if (args.Parameter.GetType().Equals(typeof(List<VideoConverterTask>)))
                    {
                        ((List<VideoConverterTask>)args.Parameter).ForEach(x => conversionTasks.Insert(0, x));
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// The timer hands each tick to the UI thread, which owns the collection. On each tick it
        /// starts at most one waiting job, and only while fewer than three are running. With a
        /// 2680 ms period, filling three free slots takes up to about 5.4 seconds after the first
        /// tick.
        /// </summary>
        private void tmrChecker(object? state)
        {
            // Any exception on a tick is swallowed, so the next tick simply checks again.
            try
            {
                if (conversionTasks.Count(s => s.status == VideoConverterTask.VideoConverterStatus.waiting) > 0)
                {
                    if (conversionTasks.Count(s => s.status == VideoConverterTask.VideoConverterStatus.running) < 3)
                    {
                        // First in collection order is the waiting job nearest the top, which is
                        // the most recently inserted one: after [A, B, C] is added, C starts
                        // first.
                        VideoConverterTask? nexttask = conversionTasks.Where(s => s.status == VideoConverterTask.VideoConverterStatus.waiting).First();
                        nexttask?.Start();
                        nexttask = null;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Runs on every add or remove. It links jobs to the app item, manages the timer and then
        /// selects the converter tab.
        /// </summary>
        private void ConversionTasks_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {


                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (VideoConverterTask item in e.NewItems)
                    {
                        // ??= keeps a link a task already has. Otherwise it links to the single
                        // app item whose content is a VideoConverterView; Single throws unless
                        // exactly one such item exists, and the outer catch then ends the handler.
                        item.RelatedAppItem ??= (((App?)Application.Current)?.appMainWindow?.DataContext as MainWindowViewModel)?.appItems?.Where(x => x.Content is VideoConverterView).Single();
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (VideoConverterTask item in e.OldItems)
                    {
                        // Only completed jobs clear their notification from the linked app item
                        // when removed; waiting or running jobs leave it alone.
                        if (item.status == VideoConverterTask.VideoConverterStatus.completed) { item.RelatedAppItem.RemoveNotification(); }
                    }
                }

                if (conversionTasks.Count > 0)
                {
                    // Due time 0 fires the first check at once, then every 2680 ms. The callback
                    // runs on a thread-pool thread, and InvokeAsync moves tmrChecker onto the
                    // dispatcher so the collection is only read there. If Application.Current is
                    // gone, the tick does nothing.
                    if (tmrVideoConverterTaskScheduler == null) { tmrVideoConverterTaskScheduler = new Timer(s => Application.Current?.Dispatcher?.InvokeAsync(() => tmrChecker(s)), null, 0, 2680); }
                }
                else
                {
                    // Setting the field to null lets the next add create a fresh timer.
                    tmrVideoConverterTaskScheduler?.Dispose();
                    if (tmrVideoConverterTaskScheduler != null) { tmrVideoConverterTaskScheduler = null; }
                }
                // Switches the main window to the converter tab after any add or remove, unless it
                // is already selected. Failures here are caught separately so they do not skip the
                // timer logic above.
                MainWindow? MW = ((App?)Application.Current).appMainWindow;
                if (MW != null)
                {
                    try
                    {
                        if (!(((MainWindowViewModel)(MW.DataContext)).SelectedItem.Content is VideoConverterView))
                        {
                            foreach (var item in ((MainWindowViewModel)(MW.DataContext)).appItems)
                            {
                                if (item.Content is VideoConverterView)
                                {
                                    ((MainWindowViewModel)(MW.DataContext)).SelectedItem = item;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same close-handling as showMP3Dialog, opening the resize view with the command
        /// parameter.
        /// </summary>
        private async Task showVideoResizeDialog(object state)
        {

            try
            {
                await DialogHost.Show(new ResizeVideoView(state), "RootDialog", delegate (object sender, DialogClosingEventArgs args)
                {
                    if (args.Parameter == null) { return; }
                    if (args.Parameter.GetType().Equals(typeof(List<VideoConverterTask>)))
                    {
                        ((List<VideoConverterTask>)args.Parameter).ForEach(x => conversionTasks.Insert(0, x));
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern, for the meme generator view.
        /// </summary>
        private async Task showMakeMemeDialog(object state)
        {

            try
            {
                await DialogHost.Show(new MakeMemeGeneratorView(state), "RootDialog", delegate (object sender, DialogClosingEventArgs args)
                {
                    if (args.Parameter == null) { return; }
                    if (args.Parameter.GetType().Equals(typeof(List<VideoConverterTask>)))
                    {
                        ((List<VideoConverterTask>)args.Parameter).ForEach(x => conversionTasks.Insert(0, x));
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Same pattern, for the join view; the returned tasks are added in reverse order at the
        /// top.
        /// </summary>
        private async Task showJoinFilesDialog(object state)
        {

            try
            {
                await DialogHost.Show(new JoinVideosView(state), "RootDialog", delegate (object sender, DialogClosingEventArgs args)
                {
                    if (args.Parameter == null) { return; }
                    if (args.Parameter.GetType().Equals(typeof(List<VideoConverterTask>)))
                    {
                        ((List<VideoConverterTask>)args.Parameter).ForEach(x => conversionTasks.Insert(0, x));
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern, for the multiformat converter view.
        /// </summary>
        private async Task showMultiformatConverterDialog(object state)
        {

            try
            {
                await DialogHost.Show(new MultiformatVideoConverterView(state), "RootDialog", delegate (object sender, DialogClosingEventArgs args)
                {
                    if (args.Parameter == null) { return; }
                    if (args.Parameter.GetType().Equals(typeof(List<VideoConverterTask>)))
                    {
                        ((List<VideoConverterTask>)args.Parameter).ForEach(x => conversionTasks.Insert(0, x));
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern, for the split view.
        /// </summary>
        private async Task showSplitFilesDialog(object state)
        {

            try
            {
                await DialogHost.Show(new SplitVideoView(state), "RootDialog", delegate (object sender, DialogClosingEventArgs args)
                {
                    if (args.Parameter == null) { return; }
                    if (args.Parameter.GetType().Equals(typeof(List<VideoConverterTask>)))
                    {
                        ((List<VideoConverterTask>)args.Parameter).ForEach(x => conversionTasks.Insert(0, x));
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        private async Task showReplaceChromaKeyDialog(object state)
        {

            try
            {
                // Unlike the other dialogs, this view is built without the command parameter; the
                // state argument is not passed on.
                await DialogHost.Show(new ReplaceChromaKeyView(), "RootDialog", delegate (object sender, DialogClosingEventArgs args)
                {
                    if (args.Parameter == null) { return; }
                    if (args.Parameter.GetType().Equals(typeof(List<VideoConverterTask>)))
                    {
                        ((List<VideoConverterTask>)args.Parameter).ForEach(x => conversionTasks.Insert(0, x));
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

    }
}
