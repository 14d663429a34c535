/*
 * Lets the user click a text block in the query view to copy its text to the clipboard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for QueryUserControl.xaml
    /// </summary>
    public partial class QueryUserControl : UserControl
    {
        public QueryUserControl()
        {
            InitializeComponent();
        }

        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any failure, such as a clipboard held by another process, is ignored.
                System.Windows.Forms.Clipboard.SetText((sender as TextBlock).Text);
            }
            catch (Exception)
            {
            }
        }
    }
}
