using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System;
using System.Windows;
using System.Windows.Controls;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for DataIntegrityUserControl.xaml
    /// </summary>
    public partial class DataIntegrityUserControl : UserControl
    {
        private DialogWindow _dialog = null;
        private QueryViewModel _query = null;

        public DataIntegrityModel DataIntegrity { get; private set; }

        public DataIntegrityUserControl(QueryViewModel query)
        {
            _query = query;
            InitializeComponent();
            // Editing works on a copy, so Cancel leaves the query's own data-integrity settings
            // unchanged.
            DataContext = query.Query.DataIntegrity.CloneUI();
        }

        public void ShowCustomDialog()
        {
            _dialog = new DialogWindow(this, "Data Integrity");
            _dialog.ShowCustomDialog(0.8f, 0.7f);
        }

        /// <summary>
        /// The result is built from the edited copy, and empty filters are dropped before it is
        /// validated. On a validation error the dialog stays open and DataIntegrity is null again,
        /// so closing it by the frame counts as cancel.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataIntegrity = new DataIntegrityModel();
                DataIntegrity.CopyFrom(DataContext as DataIntegrityModel);
                DataIntegrity.RemoveEmptyFilter();
                if (DataIntegrity.AddFieldToCollection && string.IsNullOrWhiteSpace(DataIntegrity.DeletedField))
                {
                    throw new Exception("Please enter deleted filed");
                }
                _dialog.Close();
            }
            catch (Exception ex)
            {
                DataIntegrity = null;
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// A null DataIntegrity tells the caller the dialog was cancelled.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DataIntegrity = null;
            _dialog.Close();
        }
    }
}
