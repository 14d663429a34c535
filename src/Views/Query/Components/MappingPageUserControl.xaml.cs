/*
 * Code-behind for the column mapping page, which hands user actions to the MappingModelUI in its
 * DataContext. Context-menu items pass the target column index as their Tag. Pressing Enter in the
 * search box runs an awaited column search while IsLoading is raised, and a double click copies a
 * text block's text. Mouse-wheel input over the outer ScrollViewer is scrolled by hand unless it
 * comes from a combo box, so dropdown lists keep their own scrolling.
 */
using SQLServer2MongoDb.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaktionslogik für MappingPageUserControl.xaml
    /// </summary>
    public partial class MappingPageUserControl
    {
        public MappingPageUserControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Lets the wheel through to a combo box when it lands on a ComboBoxItem's templated
        /// border, on the combo box itself, or on parts named cbbTextBlock1, cbbTextBlock2 or
        /// cbbGrid.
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
                // With no original source, a combo box holding mouse capture also keeps the wheel.
                return;
            }

            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Delta is positive when the wheel turns away from the user, so with a delta of 120 an
            // offset of 300 becomes 180 and the view moves toward the top.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            // Marking the event handled stops the wheel from also reaching the controls inside.
            e.Handled = true;
        }

        private void MenuItem_CheckedClicked(object sender, MouseButtonEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            // Tag must hold an integer as text, since int.Parse throws otherwise. The DataContext
            // must be a MappingModelUI, because it is dereferenced without a check.
            int columnIndex = int.Parse(menuItem.Tag.ToString());
            MappingModelUI mappingModel = this.DataContext as MappingModelUI;
            mappingModel.SetCheckedColumn(columnIndex);
        }

        private void MenuItem_DuplicateClicked(object sender, MouseButtonEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            int columnIndex = int.Parse(menuItem.Tag.ToString());
            MappingModelUI mappingModel = this.DataContext as MappingModelUI;
            mappingModel.DuplicateColumn(columnIndex);
        }

        private void MenuItem_MakeCustomColumnClicked(object sender, MouseButtonEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            int columnIndex = int.Parse(menuItem.Tag.ToString());
            MappingModelUI mappingModel = this.DataContext as MappingModelUI;
            mappingModel.MakeCustomColumn(columnIndex);
        }

        private async void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox textBox = sender as TextBox;
                MappingModelUI mappingModel = this.DataContext as MappingModelUI;
                mappingModel.IsLoading = true;
                await mappingModel.SearchColumnAsync(textBox.Text);
                // IsLoading is reset only after the search finishes, and focus returns to the box
                // so another query can be typed.
                mappingModel.IsLoading = false;
                textBox.Focus();
            }
        }

        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left double click copies, unlike the single press on the insert and update
            // page.
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetText((sender as TextBlock).Text);
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
