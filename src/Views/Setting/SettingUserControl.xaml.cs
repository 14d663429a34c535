/*
 * Hosts the settings screen; the view model is created when the control loads, and the constructor
 * that takes a tab name can open the control on the MongoDb settings tab.
 */
using SQLServer2MongoDb.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Setting
{
    /// <summary>
    /// Interaction logic for SettingUserControl.xaml
    /// </summary>
    public partial class SettingUserControl : UserControl
    {
        private string _defaultTab;
        public SettingUserControl()
        {
            InitializeComponent();
            this.Loaded += SettingUserControl_Loaded;
        }
        public SettingUserControl(string tab)
        {
            // Only the Loaded handler reads this value. The parameterless constructor leaves it
            // null, so that control keeps the tab selection defined in XAML.
            _defaultTab = tab;
            InitializeComponent();
            this.Loaded += SettingUserControl_Loaded;
        }

        private void SettingUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A new SettingViewModel is built on every Loaded event, so each load of the control
            // replaces its DataContext.
            this.DataContext = new SettingViewModel();

            if (_defaultTab != null && _defaultTab == "MongoDb")
            {
                // Both tabs are selected, the database settings tab and then the MongoDb tab. Any
                // tab value other than "MongoDb" leaves the selection unchanged.
                this.databaseSettingTab.IsSelected = true;
                this.mongoDbTab.IsSelected = true;
            }
        }
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            
        }
    }
}
