using SQLServer2MongoDb.Base.Models;
using SQLServer2MongoDb.Base;
using System.Threading.Tasks;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Signs in to the config service and keeps its token for the save and load windows.
    /// </summary>
    public partial class LoginApiWindow : Window
    {
        private static string _token;

        public LoginApiWindow()
        {
            InitializeComponent();
            this.Loaded += (sender, e) => this.txtUserName.Focus();
        }

        public static string GetToken()
        {
            return _token;
        }

        /// <summary>
        /// Asks for user name and password when there is no token yet or isRelogin forces a new
        /// login. Returns false when the user cancels. The owner may not be shown yet (the save
        /// and load windows call this from their constructors), and only a shown window can own
        /// another.
        /// </summary>
        public static bool ShowLogin(Window owner, bool isRelogin)
        {
            if (!isRelogin && !string.IsNullOrEmpty(_token))
            {
                return true;
            }
            LoginApiWindow win = new LoginApiWindow();
            if (owner != null && owner.IsVisible)
            {
                win.Owner = owner;
            }
            else
            {
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            return win.ShowDialog() == true;
        }

        /// <summary>
        /// A refused login shows the service's message and leaves the window open for another try.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var body = new { username = this.txtUserName.Text.Trim(), password = this.txtPassword.Password };
            this.txtMessage.Text = string.Empty;
            this.loginBtn.IsEnabled = false;
            object res = await Task.Run(() => HttpController.SendPostRequest("/app/auth/login", body, null).Data);
            this.loginBtn.IsEnabled = true;
            // Cancelled while the request was running.
            if (!this.IsVisible)
            {
                return;
            }
            ApiResponse apiRes = ApiResponse.Parse(res);
            if (apiRes.statusCode != (int)ApiResponse.StatusCode.OK || apiRes.data == null)
            {
                this.txtMessage.Text = apiRes.message;
                return;
            }
            _token = apiRes.data.ToString();
            this.DialogResult = true;
        }
    }
}
