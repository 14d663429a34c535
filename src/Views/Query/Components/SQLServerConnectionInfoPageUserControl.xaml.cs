/*
 * Code-behind for the SQL Server connection page. Pressing Enter in the filter box hides it, asks
 * the SQLConnectionModelUI for a matching table or view, and selects it in a two-level tree of
 * databases and their tables and views. When a text box is shown, one handler focuses its inner
 * text and another, for a second box, briefly cycles the model's TotalColumn. Right-clicking a
 * text block copies its text. Wheel scrolling is handled as on the mapping page, so combo boxes
 * keep their own scrolling.
 */
using SQLServer2MongoDb.Models;
using ICSharpCode.AvalonEdit;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaktionslogik für SQLServerConnectionInfoPageUserControl.xaml
    /// </summary>
    public partial class SQLServerConnectionInfoPageUserControl
    {
        public SQLServerConnectionInfoPageUserControl()
        {
            this.InitializeComponent();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox textBox = sender as TextBox;
                SQLConnectionModelUI connectionModel = this.DataContext as SQLConnectionModelUI;
                connectionModel.IsVisibleFilter = false;
                // The pair is the database node and the table or view node under it; a default
                // pair with a null Key means no match.
                KeyValuePair<SQLTableAndViewModel, SQLTableAndViewModel> table = connectionModel.SearchTableOrView(textBox.Text);
                if (table.Key == null)
                    return;

                // The database container comes from the tree's own generator, and the table
                // container comes from that database item's generator. A database whose children
                // have no containers yet therefore stops the selection.
                TreeViewItem databaseTreeViewItem = this.tableAndViewTreeView.ItemContainerGenerator.ContainerFromItem(table.Key) as TreeViewItem;
                if (databaseTreeViewItem == null)
                    return;

                TreeViewItem tableAndViewTreeViewItem = databaseTreeViewItem.ItemContainerGenerator.ContainerFromItem(table.Value) as TreeViewItem;
                if (tableAndViewTreeViewItem != null)
                {
                    tableAndViewTreeViewItem.IsSelected = true;
                    tableAndViewTreeViewItem.BringIntoView();
                }
            }
        }

        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox.Visibility == Visibility.Visible)
            {
                // Waits for Render priority so the template is applied before textSource is found,
                // focused and fully selected.
                this.Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    TextBox textBox_ = (TextBox)textBox.Template.FindName("textSource", textBox);
                    Keyboard.Focus(textBox_);
                    textBox_.SelectAll();
                }), DispatcherPriority.Render);
            }
        }


        /// <summary>
        /// Copies on a right button press; exceptions from the Windows Forms clipboard are
        /// swallowed.
        /// </summary>
        private void TextBlock_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Forms.Clipboard.SetText((sender as TextBlock).Text);
            }
            catch (System.Exception)
            {
                
            }
        }

        private void TextBox_IsVisibleChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null && textBox.Visibility == Visibility.Visible)
            {
                SQLConnectionModelUI connectionModel = this.DataContext as SQLConnectionModelUI;
                // orgVal is captured before anything is queued, so the last queued call can
                // restore the starting value.
                int orgVal = connectionModel.TotalColumn;
                // Acts only when TotalColumn is zero or below; a positive count returns at once.
                if (orgVal > 0)
                    return;
                // Three Render-priority calls, queued in order, set TotalColumn to 1, then -456,
                // then back to orgVal. From a start of 0 it goes 0, 1, -456, 0, ending unchanged
                // after passing through two other values.
                this.Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    connectionModel.TotalColumn = 1;
                }), DispatcherPriority.Render);
                this.Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    connectionModel.TotalColumn = -456;
                }), DispatcherPriority.Render);
                this.Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    connectionModel.TotalColumn = orgVal;
                }), DispatcherPriority.Render);
            }
        }

        private void ListBox_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
           
        }

        /// <summary>
        /// Same wheel routing as on the mapping page. Combo boxes and their named parts keep the
        /// wheel; anything else scrolls this viewer by the negated Delta and is marked handled.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.OriginalSource != null)
            {
                if (e.OriginalSource is Border)
                {
                    Border border = (Border)e.OriginalSource;
                    if (border.TemplatedParent != null && border.TemplatedParent is ComboBoxItem)
                        return;
                }
                else if (e.OriginalSource is ComboBox)
                {
                    return;
                }
                else if (e.OriginalSource is TextBlock)
                {
                    TextBlock textBlock = (TextBlock)e.OriginalSource;
                    if (textBlock.Name == "cbbTextBlock2" || textBlock.Name == "cbbTextBlock1")
                        return;
                }
                else if (e.OriginalSource is Grid)
                {
                    Grid gridControl = (Grid)e.OriginalSource;
                    if (gridControl.Name == "cbbGrid")
                        return;
                }
            }
            else if (e.MouseDevice != null && e.MouseDevice.Captured != null && e.MouseDevice.Captured is ComboBox)
            {
                return;
            }

            ScrollViewer scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
