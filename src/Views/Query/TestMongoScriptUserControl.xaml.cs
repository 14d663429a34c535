/*
 * Runs a MongoDB script for a query on a background thread while this control is shown in a
 * dialog. Each message line is written into txtMessage as it arrives, and lines from the second
 * callback appear in red.
 */
using System.Threading;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Styles;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using ICSharpCode.AvalonEdit;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaktionslogik für TestMongoScriptUserControl.xaml
    /// </summary>
    public partial class TestMongoScriptUserControl
    {
        public TestMongoScriptUserControl()
        {
            this.InitializeComponent();
        }

        public void ShowCustomDialog(string script, QueryViewModel query)
        {
            // The script runs on its own thread so the dialog can open right away. Both callbacks
            // go through Dispatcher.Invoke because the text block's inlines may only change on the
            // UI thread.
            Thread thread = new Thread(() =>
            {
                MongoDbHelper.ExecScript(script, query, (msg) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        this.txtMessage.Inlines.Add(new Run(msg));
                        this.txtMessage.Inlines.Add(new LineBreak());
                    });
                }, (msg) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        this.txtMessage.Inlines.Add(new Run(msg) { Foreground = Brushes.Red });
                        this.txtMessage.Inlines.Add(new LineBreak());

                    });
                });
            });
            thread.Start();

            DialogWindow dlg = new DialogWindow(this, "test script");
            // Sized at 90% of the shared dialog size, which is 765 by 486 with the defaults.
            dlg.ShowCustomDialog((int)(SizeManager.Instance.Dialog.Width * 0.9), (int)(SizeManager.Instance.Dialog.Height * 0.9));
        }
    }
}
