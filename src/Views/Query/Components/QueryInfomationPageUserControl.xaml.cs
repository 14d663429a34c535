/*
 * Code-behind for the query information page; it puts keyboard focus in the name box once the
 * control has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaktionslogik für QueryInfomationPageUserControl.xaml
    /// </summary>
    public partial class QueryInfomationPageUserControl
    {
        public QueryInfomationPageUserControl()
        {
            this.InitializeComponent();
            // Focus is set on Loaded because the box must be in the live tree to take it.
            this.Loaded += QueryInfomationPageUserControl_Loaded;
        }

        private void QueryInfomationPageUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtName.Focus();
        }
    }
}
