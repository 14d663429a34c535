/*
 * Asks for a name for a copy of a query and, for main queries, whether its sub-queries are copied
 * too, exposing both answers as properties once the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for DuplicateQueryWindow.xaml
    /// </summary>
    public partial class DuplicateQueryWindow : Window
    {
        public string NewQueryName { get; private set; }
        public bool CopyAllSubQuery { get; private set; } = true;

        public DuplicateQueryWindow(string queryName, bool isMainQuery)
        {
            InitializeComponent();

            this.Title = $"Duplicate query \"{queryName}\"";
            queryNameTxt.Text = $"{queryName} (Copy)";
            // For a non-main query both options are disabled, but Loaded still checks
            // copyAllSubQuery, so CopyAllSubQuery comes back true.
            copyAllSubQuery.IsEnabled = isMainQuery;
            doNotCopySubQuery.IsEnabled = isMainQuery;

            this.Loaded += DuplicateQueryWindow_Loaded;
        }

        private void DuplicateQueryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            queryNameTxt.Focus();
            queryNameTxt.SelectAll();
            copyAllSubQuery.IsChecked = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // NewQueryName is set only here, so it stays null if the window is closed another way;
            // a trimmed empty name is not rejected.
            NewQueryName = queryNameTxt.Text.Trim();
            CopyAllSubQuery = copyAllSubQuery.IsChecked.Value;
            this.Close();
        }
    }
}
