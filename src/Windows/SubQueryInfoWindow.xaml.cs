/*
 * Opens a window owned by the main window, sized 50 units smaller than the primary screen in each
 * dimension and titled with the query's display name. The embedded query control is bound to the
 * given view model.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SubQueryInfoWindow.xaml
    /// </summary>
    public partial class SubQueryInfoWindow : Window
    {
        public SubQueryInfoWindow(QueryViewModel query)
        {
            InitializeComponent();
            this.Owner = Global.MainWindow;
            this.Width = SystemParameters.PrimaryScreenWidth - 50;
            this.Height = SystemParameters.PrimaryScreenHeight - 50;
            this.Title = query.Query.DisplayName;
            this.queryUserControl.DataContext = query;
        }
    }
}
