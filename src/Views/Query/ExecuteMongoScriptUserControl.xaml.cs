/*
 * Dialog for editing a MongoDB script held in an ExecuteScriptModel, with a button that runs the
 * current text in a separate test dialog. The editor text is copied into the model on every
 * change. Save hands back that same model and Close hands back null, so callers read ExecuteScript
 * after the dialog closes to tell the two apart.
 */
using ICSharpCode.AvalonEdit;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for ExecuteMongoScriptUserControl.xaml
    /// </summary>
    public partial class ExecuteMongoScriptUserControl : UserControl
    {
        private DialogWindow _dialog = null;
        private QueryViewModel _query = null;
        
        public ExecuteScriptModel ExecuteScript { get; private set; }

        public ExecuteMongoScriptUserControl(ExecuteScriptModel viewModel, QueryViewModel query)
        {
            InitializeComponent();
            _query = query;
            DataContext = viewModel;
            functionContentTxt.Text = viewModel.Script;
            Loaded += ExecuteMongoScriptUserControl_Loaded;
        }

        private void ExecuteMongoScriptUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a MongoDB bin path the settings page is opened. If the path is still empty
            // when that call returns, the dialog closes, which relies on ShowCustomDialog having
            // set _dialog.
            if (string.IsNullOrEmpty(GeneralSetting.Instance.SettingData.MongoDbBinPath))
            {
                MessageBox.Show("Please select mongodb bin path to continue!");
                Global.LayoutViewModel.ShowSetting("MongoDb");
                if (string.IsNullOrEmpty(GeneralSetting.Instance.SettingData.MongoDbBinPath))
                {
                    _dialog.Close();
                }
            }
        }

        private void functionContentTxt_TextChanged(object sender, EventArgs e)
        {
            (this.DataContext as ExecuteScriptModel).Script = functionContentTxt.Text;
        }

        public void ShowCustomDialog()
        {
            _dialog = new DialogWindow(this, "Execute mongodb script");
            _dialog.ShowCustomDialog();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The model already carries the edited script through the text-changed handler, so no
            // copy is made here.
            ExecuteScript = this.DataContext as ExecuteScriptModel;
            _dialog.Close();
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // Blank scripts are not tested; other scripts are trimmed first.
            if (string.IsNullOrWhiteSpace(functionContentTxt.Text))
            {
                return;
            }

            TestMongoScriptUserControl view = new TestMongoScriptUserControl();
            view.ShowCustomDialog(functionContentTxt.Text.Trim(), _query);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ExecuteScript = null;
            _dialog.Close();
        }
    }
}
