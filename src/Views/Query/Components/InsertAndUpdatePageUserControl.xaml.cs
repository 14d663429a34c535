/*
 * Code-behind for the insert and update page; its one behavior copies a clicked text block's text
 * to the clipboard.
 */
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;

namespace SQLServer2MongoDb.Views.Query.Components
{
    /// <summary>
    /// Interaktionslogik für InsertAndUpdatePageUserControl.xaml
    /// </summary>
    public partial class InsertAndUpdatePageUserControl
    {
        public InsertAndUpdatePageUserControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Copies on every left press, single or double. Clipboard here is the Windows Forms one,
        /// and any exception it throws is swallowed.
        /// </summary>
        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Clipboard.SetText((sender as TextBlock).Text);
            }
            catch (System.Exception)
            {
                
            }
        }
    }
}
