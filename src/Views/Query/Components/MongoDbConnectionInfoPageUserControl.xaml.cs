/*
 * Code-behind for the MongoDB connection page. Pressing Enter in the filter box hides it, asks the
 * MongoDBConnectionModelUI to find a collection node, and selects that node in the collection
 * tree. Showing the box focuses its inner text and selects all of it.
 */
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaktionslogik für MongoDbConnectionInfoPageUserControl.xaml
    /// </summary>
    public partial class MongoDbConnectionInfoPageUserControl
    {
        public MongoDbConnectionInfoPageUserControl()
        {
            this.InitializeComponent();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox textBox = sender as TextBox;
                MongoDBConnectionModelUI connectionModel = this.DataContext as MongoDBConnectionModelUI;
                connectionModel.IsVisibleFilter = false;
                CustomTreeViewNode node = connectionModel.SearchCollection(textBox.Text);
                if (node == null)
                    return;

                // ContainerFromItem gives null when the node has no generated container; in that
                // case nothing is selected.
                TreeViewItem collectionTreeViewItem = this.collectionTreeView.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
                if (collectionTreeViewItem != null)
                {
                    collectionTreeViewItem.IsSelected = true;
                    collectionTreeViewItem.BringIntoView();
                }
            }
        }

        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox.Visibility == Visibility.Visible)
            {
                // Deferred to Render priority so the template is applied before its textSource
                // part is looked up, focused and fully selected.
                this.Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    TextBox textBox_ = (TextBox)textBox.Template.FindName("textSource", textBox);
                    Keyboard.Focus(textBox_);
                    textBox_.SelectAll();
                }), DispatcherPriority.Render);
            }
        }
    }
}
