/*
 * Registers an app-domain-wide handler at startup that shows the full text of any unhandled
 * exception in a message box.
 */
using System;
using System.Windows;

namespace SQLServer2MongoDb
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // AppDomain.UnhandledException covers exceptions on any thread, not only those raised
            // on the UI dispatcher.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.ExceptionObject.ToString());
        }
    }
}
