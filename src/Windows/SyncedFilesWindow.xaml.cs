/*
 * Shows a list of synced file paths with search, single delete and delete-all. The view model
 * keeps SyncedFiles as the full list and DisplaySyncedFiles as the list the search rebuilds. The
 * constructor fills the two lists with separate model objects, while a search refills
 * DisplaySyncedFiles with the objects held in SyncedFiles. A single delete removes an entry by
 * path from the full list and by the clicked object from the display list.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SyncedFilesWindow.xaml
    /// </summary>
    public partial class SyncedFilesWindow : Window
    {
        /// <summary>
        /// The setters raise change notification only when a whole collection is replaced. The code
        /// below only adds, removes and clears items, so those changes reach bindings through each
        /// ObservableCollection's own notifications.
        /// </summary>
        public class SyncedFilesWindowViewModel : BaseViewModel
        {
            private ObservableCollection<SyncedFileModel> _syncedFiles = new ObservableCollection<SyncedFileModel>();
            public ObservableCollection<SyncedFileModel> SyncedFiles
            {
                get
                {
                    return _syncedFiles;
                }
                set
                {
                    _syncedFiles = value;
                    OnPropertyChanged("SyncedFiles");
                }
            }

            private ObservableCollection<SyncedFileModel> _displaySyncedFiles = new ObservableCollection<SyncedFileModel>();
            public ObservableCollection<SyncedFileModel> DisplaySyncedFiles
            {
                get
                {
                    return _displaySyncedFiles;
                }
                set
                {
                    _displaySyncedFiles = value;
                    OnPropertyChanged("DisplaySyncedFiles");
                }
            }
        }

        public class SyncedFileModel : BaseModel
        {
            private string _filePath;
            public string FilePath
            {
                get
                {
                    return _filePath;
                }
                set
                {
                    _filePath = value;
                    OnPropertyChanged("FilePath");
                }
            }
        }

        private SyncedFilesWindowViewModel _viewModel;
        public SyncedFilesWindowViewModel ViewModel
        {
            get
            {
                return _viewModel;
            }
        }

        /// <summary>
        /// Separate SyncedFileModel instances go into each list, so at first the two lists hold
        /// equal paths but different objects. A null argument leaves both lists empty.
        /// </summary>
        public SyncedFilesWindow(List<string> fileSynceds)
        {
            InitializeComponent();

            _viewModel = new SyncedFilesWindowViewModel();
            if (fileSynceds != null)
            {
                foreach (var item in fileSynceds)
                {
                    _viewModel.SyncedFiles.Add(new SyncedFileModel
                    {
                        FilePath = item
                    });

                    _viewModel.DisplaySyncedFiles.Add(new SyncedFileModel
                    {
                        FilePath = item
                    });
                }
            }
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// The button's Tag holds a row model. SyncedFiles is searched by FilePath because right
        /// after construction its objects are not the ones in DisplaySyncedFiles. Only the first
        /// match is removed, so with duplicate paths each click removes one entry.
        /// DisplaySyncedFiles is searched with the Tag object itself.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            var model = btn.Tag as SyncedFileModel;
            if (model == null) return;
            var tmp = _viewModel.SyncedFiles.Where(x => x.FilePath == model.FilePath).ToList();
            if (tmp.Count > 0)
            {
                _viewModel.SyncedFiles.Remove(tmp[0]);
                _viewModel.DisplaySyncedFiles.Remove(model);
            }
        }

        /// <summary>
        /// Filtering runs only on Enter. A non-empty key, trimmed and lower-cased, keeps the paths
        /// that contain it ignoring case; for example, "Docs" matches "C:\docs\a.txt".
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                string key = (sender as TextBox).Text.Trim().ToLower();
                // Equal counts are treated as showing the full list, so an empty key skips the
                // rebuild in that case.
                if (key.Length == 0 && _viewModel.SyncedFiles.Count != _viewModel.DisplaySyncedFiles.Count)
                {
                    _viewModel.DisplaySyncedFiles.Clear();
                    foreach (var item in _viewModel.SyncedFiles)
                    {
                        _viewModel.DisplaySyncedFiles.Add(item);
                    }
                }
                else if (key.Length > 0)
                {
                    _viewModel.DisplaySyncedFiles.Clear();
                    foreach (var item in _viewModel.SyncedFiles)
                    {
                        if (item.FilePath.ToLower().Contains(key))
                        {
                            _viewModel.DisplaySyncedFiles.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The confirmation is shown only when at least one synced file exists, and both lists are
        /// cleared only when the user answers Yes.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            //  xóa all
            if (_viewModel.SyncedFiles.ToList().Count > 0 && 
                MessageBox.Show("Are you sure you want to delete all synced files?", "Message", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _viewModel.SyncedFiles.Clear();
                _viewModel.DisplaySyncedFiles.Clear();
            }
        }
    }
}
