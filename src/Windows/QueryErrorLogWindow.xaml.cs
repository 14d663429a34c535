using SQLServer2MongoDb.ViewModels;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for QueryErrorLogWindow.xaml
    /// </summary>
    public partial class QueryErrorLogWindow : Window
    {
        public QueryErrorLogWindow(QueryViewModel query)
        {
            InitializeComponent();
            this.DataContext = query;
        }
    }
}
