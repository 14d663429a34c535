/*
 * Asks for a name and uploads the current query settings to the server as a new config. Login is
 * requested at construction, and a declined login closes the window when it loads. Saving clones
 * the settings, clears per-run sync state, counts the scheduled main queries and posts the result
 * on a pool thread, keeping the window open when the server rejects it.
 */
using System;
using SQLServer2MongoDb.Base.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SaveConfigWindow.xaml
    /// </summary>
    public partial class SaveConfigWindow : Window
    {
        /// <summary>
        /// Set when the login at construction is declined; Loaded then closes the window.
        /// </summary>
        private bool _isNeedClose = false;

        public SaveConfigWindow()
        {
            InitializeComponent();
            if (!LoginApiWindow.ShowLogin(this, false))
            {
                _isNeedClose = true;
            }
            this.Loaded += SaveConfigWindow_Loaded;
            this.txtName.KeyDown += TxtName_KeyDown;
        }

        private void TxtName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the name box saves, just as the Save button does.
            if (e.Key == Key.Return)
            {
                Button_Click_1(sender, e);
            }
        }

        private void SaveConfigWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (this._isNeedClose)
            {
                this.Close();
                return;
            }
            this.txtName.Focus();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();            
        }

        /// <summary>
        /// Checks the trimmed name, disables Save while the request runs, and closes the window
        /// only on success or an empty response.
        /// </summary>
        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            string configName = this.txtName.Text.Trim();
            if (string.IsNullOrEmpty(configName))
            {
                MessageBox.Show("Please enter config name!");
                return;
            }

            saveBtn.IsEnabled = false;
            object res = await Save(configName);
            saveBtn.IsEnabled = true;

            if (res != null)
            {
                ApiResponse apiRes = ApiResponse.Parse(res);
                // Any data returned is shown first, on success and on failure alike.
                if (apiRes.data != null)
                {
                    MessageBox.Show(apiRes.data.ToString());
                }
                if (apiRes.statusCode != (int)ApiResponse.StatusCode.OK)
                {
                    // After Unauthorized, a successful relogin keeps the window open so the user
                    // can save again, while a declined login falls through and closes it. Other
                    // errors keep the window open after showing the message.
                    if (apiRes.message == "Unauthorized")
                    {
                        if (LoginApiWindow.ShowLogin(this, true))
                        {
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show(apiRes.message);
                        return;
                    }
                }
            }
            this.Close();
        }

        private Task<object> Save(string configName)
        {
            return Task.Factory.StartNew<object>(() =>
            {
                // Works on a deep clone so the clearing below does not change the live settings.
                QuerySettingInfo queryInfoClone = Util.Util.DeepClone(AppSetting.Instance.QuerySetting);
                // The saved config opens on its first tab, or -1 when it has no queries.
                queryInfoClone.SelectedQueryTabIndex = queryInfoClone.QueryList.Count > 0 ? 0 : -1;
                queryInfoClone.ConfigName = string.Empty;

                int totalQueryAutoStart = 0;
                foreach (QueryViewModel queryVm in queryInfoClone.QueryList)
                {
                    // Server name and connection string are copied into backup fields, and synced
                    // files, last order value and next run time are cleared, so the upload holds
                    // no run progress.
                    queryVm.SQLConnectionInfo.BkServerName = queryVm.SQLConnectionInfo.ServerName;
                    queryVm.MongoDBConnectionInfo.BkConnectionString = queryVm.MongoDBConnectionInfo.ConnectionString;

                    queryVm.SQLConnectionInfo.FilesSynced = null;
                    queryVm.LastOrderValue = null;
                    queryVm.Query.Schedule.NextProcessTime = null;

                    // num_config counts main queries with an enabled schedule: three main queries
                    // of which two are scheduled give 2, and other query types never count.
                    if (queryVm.Query.QueryType == Base.Enum.QueryTypeEnum.Main && queryVm.Query.Schedule.Enable)
                    {
                        totalQueryAutoStart++;
                    }
                }

                // The settings travel as a JSON string inside the JSON body.
                var configInfo = new
                {
                    user_id = 1,
                    configName = configName,
                    config = Newtonsoft.Json.JsonConvert.SerializeObject(queryInfoClone),
                    num_config = totalQueryAutoStart,
                };

                var res = HttpController.SendPostRequest("/app/sync/config", configInfo, LoginApiWindow.GetToken());
                return res.Data;
            });
        }

        
    }
}
