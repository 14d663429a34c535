/*
 * Code-behind for the query schedule page; it only loads its XAML markup and adds no behavior.
 */
namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaktionslogik für QuerySchedulePageUserControl.xaml
    /// </summary>
    public partial class QuerySchedulePageUserControl
    {
        public QuerySchedulePageUserControl()
        {
            this.InitializeComponent();
        }
    }
}
