/*
 * Shows a list of strings as radio buttons and, on confirm, stores the checked one's text in
 * SelectedItem for the caller to read after the window closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for ChooseListWindow.xaml
    /// </summary>
    public partial class ChooseListWindow : Window
    {
        public string SelectedItem { get; set; }

        public ChooseListWindow(List<string> items)
        {
            InitializeComponent();

            foreach(var item in items)
            {
                // Content and Tag both hold the string; Button_Click reads Content. Buttons
                // sharing one parent form a single exclusive group, so at most one can be checked.
                RadioButton rd = new RadioButton
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Top,
                    Height = 30,
                    Content = item,
                    Tag = item,
                    Margin = new Thickness(15, 5, 15, 5)
                };
                mainContainer.Children.Add(rd);
            }
        }

        /// <summary>
        /// If nothing is checked, SelectedItem stays null, a message is shown and the window stays
        /// open.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SelectedItem = null;
            foreach(var child in mainContainer.Children)
            {
                if(child is RadioButton)
                {
                    if (((RadioButton)child).IsChecked == true)
                        SelectedItem = ((RadioButton)child).Content.ToString();
                }
            }
            if(SelectedItem == null)
            {
                MessageBox.Show("Please select at least one item ");
                return;
            }
            this.Close();
        }

        /// <summary>
        /// Closes without setting SelectedItem, so the caller sees null when cancelled.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
