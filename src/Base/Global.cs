using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.WebServer;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// State shared by the whole application.
    /// </summary>
    public static class Global
    {
        public static MainWindow MainWindow { get; set; }

        public static LayoutViewModel LayoutViewModel { get; set; }

        /// <summary>
        /// Set while the application shuts down for a restart, so running queries stop.
        /// </summary>
        public static bool IsAppClosing { get; set; }

        /// <summary>
        /// Starts the built-in API server on the configured port when it is turned on in settings.
        /// </summary>
        public static void StartWebServer()
        {
            if (GeneralSetting.Instance.SettingData.RunApiServer)
            {
                MyHttpServer.Instance.Start(GeneralSetting.Instance.SettingData.ApiServerPort);
            }
        }

        public static void StopWebServer()
        {
            MyHttpServer.Instance.Stop();
        }
    }
}
