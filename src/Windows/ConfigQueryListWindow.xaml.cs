/*
 * Lists only the main queries of a given config in a grid, wrapping each in a ConfigQuery built
 * with 0 and null as its other arguments; sub-queries are left out.
 */
using SQLServer2MongoDb.ViewModels;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for ConfigQueryListWindow.xaml
    /// </summary>
    public partial class ConfigQueryListWindow : Window
    {
        ObservableCollection<ConfigQuery> _queries = new ObservableCollection<ConfigQuery>();

        public ConfigQueryListWindow(Config config)
        {
            InitializeComponent();

            foreach(var query in config.QuerySetting.QueryList)
            {
                if (query.Query.QueryType == Base.Enum.QueryTypeEnum.Main)
                    _queries.Add(new ConfigQuery(query, 0, null));
            }

            dg.ItemsSource = _queries;
        }
    }
}
