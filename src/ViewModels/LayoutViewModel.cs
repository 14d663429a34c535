/*
 * Holds every configured query as a QueryViewModel in a master list that is filled from the saved
 * settings. From that list it builds the bound tab list, hiding non-main queries that another
 * query uses as a sub-query converter. The Added, Deleted and Updated events raised by
 * QueryViewModel edit the master list and then rebuild the tab list. The constructor builds the
 * lists, loads the tabs and subscribes to those events before it hands the same master list to
 * QueryService, which is stopped and then updated for each edited query. Tab selection is written
 * through to the saved settings, and a search window hides or shows tabs by name.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Helpers;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Views.Query;
using SQLServer2MongoDb.Views.Setting;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace SQLServer2MongoDb.ViewModels
{
    public class LayoutViewModel : BaseViewModel
    {
        /// <summary>
        /// Master list of all queries, including the hidden sub-queries; QueryTabs returns this
        /// same instance, and the constructor passes it to QueryService.
        /// </summary>
        private List<QueryViewModel> _queryTabs;
        private int _selectedQueryTabIndex = -1;
        private Visibility _visibleQueryTabControl = Visibility.Collapsed;
        /// <summary>
        /// Rebuilt from _queryTabs by UpdateDisplayQueryTabs; SelectedQueryTabIndex is meant to
        /// select within this list.
        /// </summary>
        private ObservableCollection<QueryViewModel> _displayQueryTabs;
        private int _windowWidth = 100;
        private int _windowHeight = 100;

        public List<QueryViewModel> QueryTabs => _queryTabs;

        public ObservableCollection<QueryViewModel> DisplayQueryTabs
        {
            get { return _displayQueryTabs; }
            set
            {
                _displayQueryTabs = value;
                OnPropertyChanged(nameof(DisplayQueryTabs));
            }
        }

        public int SelectedQueryTabIndex
        {
            get { return _selectedQueryTabIndex; }
            set
            {
                _selectedQueryTabIndex = value;
                OnPropertyChanged(nameof(SelectedQueryTabIndex));
                AppSetting.Instance.QuerySetting.SelectedQueryTabIndex = value;
            }
        }

        public Visibility VisibleQueryTabControl
        {
            get { return _visibleQueryTabControl; }
            set
            {
                _visibleQueryTabControl = value;
                OnPropertyChanged(nameof(VisibleQueryTabControl));
            }
        }

        public int WindowWidth
        {
            get { return _windowWidth; }
            set
            {
                _windowWidth = value;
                OnPropertyChanged(nameof(WindowWidth));
            }
        }

        public int WindowHeight
        {
            get { return _windowHeight; }
            set
            {
                _windowHeight = value;
                OnPropertyChanged(nameof(WindowHeight));
            }
        }

        public ICommand OnCreateQueryWizard { get; set; }
        public ICommand OnExitApplication { get; set; }
        public ICommand OnSearchQuery { get; set; }
        public ICommand OnGetConfig { get; set; }
        public ICommand OnSaveConfig { get; set; }
        public ICommand OnSetting { get; set; }

        /// <summary>
        /// Linear search of the master list that returns the first query with the id, or null when
        /// none matches.
        /// </summary>
        public QueryViewModel FindQueryById(Guid id)
        {
            foreach (var item in _queryTabs)
            {
                if (item.Query.Id == id) return item;
            }

            return null;
        }

        /// <summary>
        /// Both sides are lower-cased, so "orders" finds a query named "ORDERS"; if two names
        /// match, the one earlier in the master list wins.
        /// </summary>
        public QueryViewModel FindQueryByName(string name)
        {
            foreach (var item in _queryTabs)
            {
                if (item.Query.Name.ToLower() == name.ToLower()) return item;
            }

            return null;
        }

        /// <summary>
        /// Returns -1 when the query is not shown, for example a sub-query that
        /// UpdateDisplayQueryTabs has hidden.
        /// </summary>
        public int FindDisplayQueryIndex(QueryViewModel query)
        {
            return DisplayQueryTabs.IndexOf(query);
        }

        private void UpdateDisplayQueryTabs()
        {
            // Captured before Clear so that the earlier position can be reapplied once the list is
            // refilled.
            var selectedTabIndex = SelectedQueryTabIndex;

            DisplayQueryTabs.Clear();

            foreach (var item in _queryTabs)
            {
                // A non-main query is hidden only while some other query references it through a
                // sub-query converter; a non-main query that nothing references still gets its own
                // tab.
                if(item.Query.QueryType != QueryTypeEnum.Main && SubQueryHasUse(item.Query.Id)) continue;

                if (item.Query.QueryType == QueryTypeEnum.Main)
                {
                    // Each main query receives the full master list through LoadAllSubQueryTabs
                    // before it is added as a tab.
                    item.LoadAllSubQueryTabs(_queryTabs);
                }
                DisplayQueryTabs.Add(item);
            }

            // Checked against the display list, whose tabs the index selects.
            if(selectedTabIndex < _displayQueryTabs.Count)
            {
                // Reassigning raises the change notification and saves the index again; when it is
                // out of range, for example 3 with only three tabs left, the current value stays
                // as it is.
                SelectedQueryTabIndex = selectedTabIndex;
            }

            VisibleQueryTabControl = _displayQueryTabs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// True when any other query has a mapping that is checked, not custom, has its converter
        /// enabled, is of type SubQuery and points at this id; the id check skips the query's own
        /// mappings, and an empty id never matches.
        /// </summary>
        public bool SubQueryHasUse(Guid subQueryId)
        {
            foreach (var query in _queryTabs)
            {
                if (query.Query.Id == subQueryId) continue;

                foreach (var mapping in query.MappingInfo.MappingColumnInfos)
                {
                    if (mapping.IsChecked && !mapping.IsCustomColumn && mapping.EnableConverter && mapping.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
                    {
                        if (mapping.ConverterFunction.SubQueryId != Guid.Empty && mapping.ConverterFunction.SubQueryId == subQueryId)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gives the id and display name of every main query in master-list order for a combo box;
        /// non-main queries are left out.
        /// </summary>
        public List<ComboboxItem<Guid>> GetAllMainQuery()
        {
            var queries = new List<ComboboxItem<Guid>>();

            foreach (var query in _queryTabs)
            {
                if (query.Query.QueryType == QueryTypeEnum.Main)
                {
                    queries.Add(ComboboxItem<Guid>.Make(query.Query.Id, query.Query.DisplayName));
                }
            }
            return queries;
        }

        public LayoutViewModel()
        {
            OnCreateQueryWizard = new MyICommand(HandleCreateQueryWizard);
            OnExitApplication = new MyICommand(HandleExitApplication);
            OnSearchQuery = new MyICommand(HandleSearchQuery);
            OnGetConfig = new MyICommand(HandleGetConfig);
            OnSaveConfig = new MyICommand(HandleSaveConfig);
            OnSetting = new MyICommand(HandleSetting);

            _queryTabs = new List<QueryViewModel>();

            DisplayQueryTabs = new ObservableCollection<QueryViewModel>();

            // Loading runs before the event subscription and before QueryService starts, so the
            // service receives a master list that is already filled.
            LoadQueryTabs();

            AssignEventHandle();

            QueryService.Instance.Start(_queryTabs);
        }

        private void AssignEventHandle()
        {
            QueryViewModel.Added += QueryViewModel_Added;
            QueryViewModel.Deleted += QueryViewModel_Deleted;
            QueryViewModel.Updated += QueryViewModel_Updated;
        }

        /// <summary>
        /// async void because it serves as an event handler; updates for ids not in the master list
        /// are ignored, and the values are copied into the live query found by id instead of
        /// storing e.
        /// </summary>
        private async void QueryViewModel_Updated(object sender, QueryViewModel e)
        {
            var query = FindQueryById(e.Query.Id);

            if (query == null) return;

            // The service is stopped for this query before its settings are overwritten below.
            await QueryService.Instance.StopAsync(e);

            var copyQuery = Util.Util.DeepClone(e);

            // Compared before CopyFrom overwrites the live schedule, since afterwards the two
            // would match; when the schedule has changed, the next process time is cleared, so
            // UpdateNextProcessTime below starts from null.
            var nextTimeShouldBeUpdated = query.Query.Schedule.IsChange(e.Query.Schedule);

            if(nextTimeShouldBeUpdated) copyQuery.Query.Schedule.NextProcessTime = null;

            query.MappingInfo.CopyFrom(copyQuery.MappingInfo);
            query.MongoDBConnectionInfo.CopyFrom(copyQuery.MongoDBConnectionInfo);
            query.SQLConnectionInfo.CopyFrom(copyQuery.SQLConnectionInfo);
            query.InsertAndUpdateInfo.CopyFrom(copyQuery.InsertAndUpdateInfo);
            query.Query.CopyFrom(copyQuery.Query);
            query.LastOrderValue = copyQuery.LastOrderValue;
            query.UpdateNextProcessTime();

            // Rebuilt because changed mappings can hide or reveal sub-query tabs.
            UpdateDisplayQueryTabs();

            // The flag tells the service whether the schedule changed.
            QueryService.Instance.Update(query, nextTimeShouldBeUpdated);
        }

        /// <summary>
        /// Removes the live query that has e's id; the selection reset and the rebuild run even
        /// when no match is found.
        /// </summary>
        private void QueryViewModel_Deleted(object sender, QueryViewModel e)
        {
            var existing = FindQueryById(e.Query.Id);

            if(existing != null)
            {
                _queryTabs.Remove(existing);
            }

            if (_queryTabs.Count > 0)
            {
                // This index counts the master list: with 4 remaining queries it becomes 3, and
                // the rebuild reapplies it only if the display list then holds at least 4 tabs.
                SelectedQueryTabIndex = _queryTabs.Count - 1;
            }
            else
            {
                SelectedQueryTabIndex = -1;
            }

            UpdateDisplayQueryTabs();
        }

        private void QueryViewModel_Added(object sender, QueryViewModel e)
        {
            var newQuery = Util.Util.DeepClone(e);

            _queryTabs.Add(newQuery);

            // The new query has to be in the rebuilt display list before its index is looked up;
            // if it is a sub-query that is already referenced, and so hidden, the lookup returns
            // -1 and the selection becomes -1.
            UpdateDisplayQueryTabs();

            // The index selects in the display list, so the new query's tab is looked up there.
            SelectedQueryTabIndex = FindDisplayQueryIndex(newQuery);
        }

        public void LoadQueryTabs()
        {
            // Clearing first makes a repeat call replace the tabs instead of appending to them.
            _queryTabs.Clear();

            foreach (var query in AppSetting.Instance.QuerySetting.QueryList)
            {
                _queryTabs.Add(Util.Util.DeepClone(query));
            }

            // The saved index is kept when it is not -1 and lies below the number of queries in
            // the master list; otherwise the first tab is chosen, and with no queries the index
            // keeps its current value, which is -1 just after construction.
            if (_queryTabs.Count > 0 && AppSetting.Instance.QuerySetting.SelectedQueryTabIndex != -1
                && AppSetting.Instance.QuerySetting.SelectedQueryTabIndex < _queryTabs.Count)
            {
                SelectedQueryTabIndex = AppSetting.Instance.QuerySetting.SelectedQueryTabIndex;
            }
            else if (_queryTabs.Count > 0)
            {
                SelectedQueryTabIndex = 0;
            }

            UpdateDisplayQueryTabs();
        }

        public void HandleCreateQueryWizard()
        {
            var wizardWindow = new DialogWindow(new CreateQueryWizardUserControl(null), "Create Query Wizard...");

            wizardWindow.ShowCustomDialog();
        }

        public void HandleExitApplication()
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Reused while it is still showing; once it is no longer showing, the next command
        /// replaces it.
        /// </summary>
        SearchQueryWindow _searchQueryWindow;

        private void HandleSearchQuery()
        {
            // A new window is created when none exists or the earlier one is not showing, and it
            // receives the string overload below as its search callback.
            if (_searchQueryWindow == null || !_searchQueryWindow.IsShowing)
            {
                _searchQueryWindow = new SearchQueryWindow(HandleSearchQuery);
            }

            if (_searchQueryWindow.IsShowing)
            {
                _searchQueryWindow.Activate();
                _searchQueryWindow.FocusTextBox();
                return;
            }
            _searchQueryWindow.ShowCustom();
        }

        /// <summary>
        /// Filters only the displayed tabs by setting VisibleTabItem; neither list is changed.
        /// </summary>
        private void HandleSearchQuery(string searchKey)
        {
            // An empty or whitespace key makes every hidden tab visible again.
            if(string.IsNullOrWhiteSpace(searchKey))
            {
                foreach (var query in _displayQueryTabs)
                {
                    if (query.VisibleTabItem == Visibility.Collapsed)
                    {
                        query.VisibleTabItem = Visibility.Visible;
                    }
                }

                return;
            }

            // Trimmed and lower-cased for a case-insensitive substring match, so "  ord " keeps
            // "Orders" visible and hides "Customers".
            string search = searchKey.Trim().ToLower();

            foreach (var query in _displayQueryTabs)
            {
                if (query.Query.Name.ToLower().Contains(search))
                {
                    query.VisibleTabItem = Visibility.Visible;
                }
                else
                {
                    query.VisibleTabItem = Visibility.Collapsed;
                }
            }
        }

        public void HandleSetting()
        {
            var settingWindow = new DialogWindow(new SettingUserControl(), "Setting");

            settingWindow.ShowCustomDialog();
        }

        public void ShowSetting(string tab)
        {
            var settingWindow = new DialogWindow(new SettingUserControl(tab), "Setting");

            settingWindow.ShowCustomDialog();
        }

        /// <summary>
        /// Returns null once the query has been asked to run, or a message when no query has that
        /// name, matched case-insensitively.
        /// </summary>
        public string RunQueryByApi(string queryName)
        {
            var query = FindQueryByName(queryName);

            if (query == null) return "Not found query " + queryName;

            query.RunQueryByApi();

            return null;
        }

        private void HandleGetConfig()
        {
            GetConfigWindow getConfigWindow = new GetConfigWindow();
            getConfigWindow.ShowDialog();
        }

        private void HandleSaveConfig()
        {
            // With no queries loaded, no save window is opened.
            if (_queryTabs.Count == 0) return;

            var window = new SaveConfigWindow();

            window.ShowDialog();
        }
    }
}
