/*
 * View model for a dialog that lists MediaInfo items with a selected index. Its downloadSelected
 * command closes the enclosing DialogHost and passes the command parameter as the dialog result.
 * The list-taking constructor first runs the parameterless one, then sets the index to 0 and
 * replaces the empty collection with one filled from the given list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher.Views.VideoConverterControls
{
	class DownloadsDialogSelectFromListViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return (args) => this.PropertyChanged?.Invoke(this, args);
        }

        private int _selectedItemIndex;
        public int selectedItemIndex
        {
            get => _selectedItemIndex;
            set => this.MutateVerbose(ref _selectedItemIndex, value, RaisePropertyChanged());
        }


        public ObservableCollection<MediaInfo> mediaList { get; set; }

        public RelayCommand downloadSelected { get; set; }
        

        public DownloadsDialogSelectFromListViewModel()
        {
            this.mediaList = new ObservableCollection<MediaInfo>();
            // No can-execute predicate is given, and the parameter supplied by the binding becomes
            // the dialog's result.
            this.downloadSelected = new RelayCommand(x => DialogHost.CloseDialogCommand.Execute(x, null), null);
        }

        public DownloadsDialogSelectFromListViewModel(List<MediaInfo> infoMediaList) : this()
        {
            this.selectedItemIndex = 0;
            // mediaList raises no change notification, so it is replaced here, before any binding
            // reads it. A null list makes the ObservableCollection constructor throw.
            this.mediaList = new ObservableCollection<MediaInfo>(infoMediaList);
        }

    }
}
