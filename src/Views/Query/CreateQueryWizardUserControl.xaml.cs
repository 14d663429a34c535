/*
 * Code-behind for a step-by-step wizard that creates or edits a query, driving a QueryViewModel
 * that is passed in or created when the control loads. Each page's enter handler asks the matching
 * part of the view model to load or refresh its data. The page-change handler records the current
 * page and rewrites its header, and leaving the mapping page is blocked when a duplicate field
 * index is found. Cancel and finish are forwarded to the view model, and Destroy detaches the
 * content and the view model.
 */
using SQLServer2MongoDb.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.Core;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for CreateQueryWizardUserControl.xaml
    /// </summary>
    public partial class CreateQueryWizardUserControl : UserControl
    {
        private QueryViewModel _query = null;
        public CreateQueryWizardUserControl(QueryViewModel query = null)
        {
            _query = query;
            InitializeComponent();
            this.Loaded += CreateQueryWizardUserControl_Loaded;
        }

        private void CreateQueryWizardUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a query passed in, a fresh QueryViewModel is made, which is the create path.
            // The DataContext is only set here, so page handlers that fire before the control
            // loads find no view model.
            if (_query == null)
            {
                _query = new QueryViewModel();
            }

            this.DataContext = _query;
        }

        private void SQLServer_Enter(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as QueryViewModel;
            if (viewModel != null)
            {
                // In update mode the table list is filled through ShowUpdateTable only while it is
                // still empty, so returning to the page does not fill it again.
                if (viewModel.IsUpdateMode && viewModel.SQLConnectionInfo.TableAndViewList.Count == 0)
                {
                    viewModel.SQLConnectionInfo.ShowUpdateTable();
                }
                if (viewModel != null && viewModel.SQLConnectionInfo != null)
                {
                    viewModel.SQLConnectionInfo.UpdateWhenEnterPage();
                }
            }
        }

        private void MongoDb_Enter(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as QueryViewModel;
            if (viewModel != null)
            {
                if (viewModel.IsUpdateMode && viewModel.MongoDBConnectionInfo.CollectionList.Count == 0)
                {
                    viewModel.MongoDBConnectionInfo.ShowUpdateTable();
                } 
            }
        }

        private void Mapping_Enter(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as QueryViewModel;
            if (viewModel != null)
            {
                viewModel.MappingInfo.LoadMappingColumnInfos();
            }
        }

        private void InsertAndUpdate_Enter(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as QueryViewModel;
            if (viewModel != null)
            {
                viewModel.InsertAndUpdateInfo.LoadMappingColumnInfos();
            }
        }

        private void Wizard_Cancel(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as QueryViewModel;
            if (viewModel != null)
            {
                viewModel.Close();
            }
        }

        private void Wizard_Finish(object sender, CancelRoutedEventArgs e)
        {
            var viewModel = this.DataContext as QueryViewModel;
            if (viewModel != null)
            {
                viewModel.Finish();
            }
        }

        private void Wizard_PageChanged(object sender, RoutedEventArgs e)
        {
            var wizard = (sender as Xceed.Wpf.Toolkit.Wizard);
            var viewModel = this.DataContext as QueryViewModel;
            if (viewModel != null)
            {
                viewModel.CurrentPage = wizard.CurrentPage.Name;
                
                if (viewModel.CurrentPage == "InfoPage")
                {
                    return;
                } 
                // GetPageStep drops everything from the first hyphen on, so revisiting a page
                // replaces the old suffix instead of adding another. "Step 2 - Old (insert)"
                // becomes "Step 2", then "Step 2 - Orders (insert)".
                var desc = GetPageStep(wizard.CurrentPage.Description);
                wizard.CurrentPage.Description = string.Format("{0} - {1} ({2})", desc, viewModel.Query.Name, viewModel.Query.QueryTypeText.ToLower());
            }
        }

        private void Mapping_Leave(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as QueryViewModel;
            if (viewModel != null)
            {
                SQLServer2MongoDb.Models.MappingColumnInfo field;
                if (viewModel.MappingInfo.CheckDuppliceField(out field))
                {
                    // Setting CurrentPage back to Mapping keeps the user on the page with the
                    // duplicate before the error is shown.
                    Wizard.CurrentPage = Mapping;
                    System.Windows.Forms.MessageBox.Show(string.Format("Error: field index {0} is dupplice", field.Index), "Message", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        private string GetPageStep(string desc)
        {
            // A step text that itself contains a hyphen is also cut at that hyphen.
            if (desc.Contains("-"))
            {
                return desc.Substring(0, desc.IndexOf("-")).Trim();
            }
            return desc;
        }

        public void Destroy()
        {
            // Clearing the children and the DataContext detaches the pages and the view model from
            // this control.
            rootGrid.Children.Clear();
            if (DataContext != null)
            {
                DataContext = null;
            }
        }
    }
}
