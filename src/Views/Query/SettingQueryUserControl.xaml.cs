/*
 * Shows a query's settings as tabs, working in update mode on a copy made by DeepClone rather than
 * on the query passed in, and reloads the mapping columns when the Mapping tab is selected.
 */
using SQLServer2MongoDb.ViewModels;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for SettingQueryUserControl.xaml
    /// </summary>
    public partial class SettingQueryUserControl : UserControl
    {
        private QueryViewModel _query = null;
        public SettingQueryUserControl(QueryViewModel query)
        {
            _query = query;
            InitializeComponent();
            Loaded += SettingQueryUserControl_Loaded;
        }

        private void SettingQueryUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var deep = _query.DeepClone();
            deep.IsUpdateMode = true;
            this.DataContext = deep;
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabCtrl = sender as TabControl;
            if (tabCtrl.SelectedItem == null || !(tabCtrl.SelectedItem is TabItem))
                return;

            // Selecting the Mapping tab reloads its column infos every time it is chosen, not just
            // the first time.
            if (tabCtrl.SelectedItem as TabItem == Mapping)
            {
                (this.DataContext as QueryViewModel).MappingInfo.LoadMappingColumnInfos();
            }
        }
    }
}
