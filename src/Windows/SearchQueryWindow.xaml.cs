using SQLServer2MongoDb.Base;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Non-modal search box: every change of the text is handed to the search action, which
    /// filters the query tabs.
    /// </summary>
    public partial class SearchQueryWindow : Window
    {
        private readonly Action<string> _onSearch;

        /// <summary>
        /// True from ShowCustom until the window is closed; a closed window cannot be shown again.
        /// </summary>
        public bool IsShowing { get; private set; }

        public SearchQueryWindow(Action<string> onSearch)
        {
            InitializeComponent();
            _onSearch = onSearch;
        }

        public void ShowCustom()
        {
            this.Owner = Global.MainWindow;
            IsShowing = true;
            this.Show();
            FocusTextBox();
        }

        public void FocusTextBox()
        {
            searchTxt.Focus();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _onSearch(searchTxt.Text);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            IsShowing = false;
        }
    }
}
