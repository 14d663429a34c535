/*
 * Runs the main window. On construction it registers itself globally, loads the settings and
 * starts the script engine. On load it binds the layout view model, starts a background watcher
 * thread and the web server, and copies the settings file into a dated backup folder. The watcher
 * wakes each minute and, at 04:00 or after a failed restart, starts a second thread that waits for
 * queries to finish, starts a new copy of the executable, then closes and kills this process.
 * Dragging one query tab onto another moves it in three lists, matched by query Id: the saved
 * query list, the displayed tabs and the full tab list.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.WebServer;

namespace SQLServer2MongoDb
{
    public partial class MainWindow : Window
    {
        #region Private Variables

        /// <summary>
        /// Set once a restart thread has been launched, so the watcher does not launch another; it
        /// is cleared only when that restart attempt fails.
        /// </summary>
        bool isStartRetartApp = false;
        /// <summary>
        /// Set after a failed restart so the next watcher tick retries straight away instead of
        /// waiting for 04:00 again.
        /// </summary>
        bool isForceRetartApp = false;

        #endregion Private Variables

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();
            InitializeAll();
            // Appends " - " plus the assembly version, or nothing if the version cannot be read.
            Title += GetRunningVersion();
            // Reads the settings loaded by InitializeAll, so that call must come before the title
            // is built.
            if (!String.IsNullOrEmpty(AppSetting.Instance.QuerySetting.ConfigName))
            {
                Title += $" ({AppSetting.Instance.QuerySetting.ConfigName})";
            }
            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
        }

        private string GetRunningVersion()
        {
            try
            {
                return " - " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Also runs when RestartApp closes the window, so the settings are saved before that
        /// process is killed.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // stop web server
            MyHttpServer.Instance.Stop();

            // save application data
            AppSetting.Instance.Save();
        }

        #endregion Constructor

        #region Initialize

        private void InitializeAll()
        {
            Global.MainWindow = this;

            // load application data
            AppSetting.Instance.Load();

            // initialize c# script engine
            CSharpScriptEngine.Initialize();
        }

        #endregion Initialize

        #region Load Event

        /// <summary>
        /// The view model is created here, after the constructor has already loaded the settings it
        /// reads.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Global.LayoutViewModel = new LayoutViewModel();

            DataContext = Global.LayoutViewModel;

            StartWorkingThread();
            Global.StartWebServer();

            BackupConfigFile();
        }

        /// <summary>
        /// Backups are named by their creation time, for example 05_03_2024_10_00_00.conf. Any
        /// backup more than 10 days old is deleted. If a backup less than 2 hours old exists, no
        /// copy is made: a start at 10:00 with a 08:30 backup (1.5 h) skips the copy, while one
        /// from 07:00 (3 h) does not stop it. That early return also ends the cleanup pass, so old
        /// files later in the listing wait for a later start. Files whose names do not parse are
        /// left alone, and any exception is swallowed so a failed backup never stops the load.
        /// </summary>
        private void BackupConfigFile()
        {
            try
            {
                // first time to check if there is no duplicate config file in backup folder in last few hours
                string backupFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BkConfig");
                if (!Directory.Exists(backupFolderPath))
                {
                    Directory.CreateDirectory(backupFolderPath);
                }

                DateTime now = DateTime.Now;
                string[] oldBackupConfigFilePaths = Directory.GetFiles(backupFolderPath);
                foreach (string oldBackupConfigFilePath in oldBackupConfigFilePaths)
                {
                    // The last path segment is the file name; '\' and '/' are tried as separators
                    // if the platform separator does not split the path.
                    string[] oldBackupFilePathSegments = oldBackupConfigFilePath.Split(Path.DirectorySeparatorChar);
                    if (oldBackupFilePathSegments.Length == 1)
                    {
                        oldBackupFilePathSegments = oldBackupConfigFilePath.Split('\\');
                    }
                    if (oldBackupFilePathSegments.Length == 1)
                    {
                        oldBackupFilePathSegments = oldBackupConfigFilePath.Split('/');
                    }

                    if (DateTime.TryParseExact(oldBackupFilePathSegments[oldBackupFilePathSegments.Length - 1].Replace(".conf", ""), "dd_MM_yyyy_HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime oldBackupDateTime))
                    {
                        if ((now - oldBackupDateTime).TotalDays > 10)
                        {
                            File.Delete(oldBackupConfigFilePath);
                        }

                        if ((now - oldBackupDateTime).TotalHours < 2)
                        {
                            return;
                        }
                    }
                }

                // second time to copy config file to backup folder
                string filePath = Path.Combine(backupFolderPath, now.ToString("dd_MM_yyyy_HH_mm_ss")) + ".conf";
                // Copies the current settings file; a name clash within the same second makes
                // File.Copy throw, which the catch below absorbs.
                File.Copy(AppSetting.Instance.AppDataFilePath, filePath);
            }
            catch
            {
            }
        }

        #endregion Load Event

        #region Working Thread

        private void StartWorkingThread()
        {
            // A background thread, so it never keeps the process alive after the window closes.
            var t = new Thread(WorkingThread) { IsBackground = true };
            t.Start();
        }

        private void WorkingThread()
        {
            while (true)
            {
                Thread.Sleep(60 * 1000); // wait for 60 secs

                // auto restart
                if (!isStartRetartApp)
                {
                    // Once a restart thread is started, further checks are skipped until
                    // RestartApp reports failure.
                    if (AutoRestartApp())
                    {
                        isStartRetartApp = true;
                    }
                }
            }
        }

        #endregion Working Thread

        #region Auto Restart App

        private bool AutoRestartApp()
        {
            DateTime now = DateTime.Now;
            // The time check only matches during minute 0 of hour 4, so a tick must land inside
            // that minute; a forced retry ignores the clock.
            if ((now.Hour == 4 && now.Minute == 0) || isForceRetartApp)
            {
                return AutoRestartAppThread();
            }
            return false;
        }

        /// <summary>
        /// Always returns true once the thread is started; the outcome of the restart itself is
        /// reported back only through the instance flags.
        /// </summary>
        private bool AutoRestartAppThread()
        {
            var t = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000); // wait for 1 sec

                    // wait for all query to stop
                    if (!QueryService.Instance.IsHasQueryRunning())
                    {
                        break;
                    }

                    Thread.Sleep(5 * 1000); // wait for 5s
                }

                Global.IsAppClosing = true;
                // Holds the restart until the clock's minute is at least 1: a 04:00 trigger
                // relaunches at 04:01 or later, while in any other minute this loop passes at
                // once.
                while (true)
                {
                    if (DateTime.Now.Minute >= 1)
                    {
                        break;
                    }
                    Thread.Sleep(1000); // wait for 1 sec
                }

                if (!RestartApp())
                {
                    // Resets the flags so the watcher starts a fresh attempt on its next tick,
                    // with the time window bypassed.
                    this.isStartRetartApp = false;
                    Global.IsAppClosing = false;
                    this.isForceRetartApp = true;
                }
            })
            { IsBackground = true };

            t.Start();
            return true;
        }

        /// <summary>
        /// Stops the web server before launching the new process. If the launch fails, it tries to
        /// start the web server again and returns false, leaving this instance running. On success
        /// it waits 1 s, closes the window, kills its own process and returns true.
        /// </summary>
        private bool RestartApp()
        {
            try
            {
                Global.StopWebServer();
            }
            catch
            {
            }

            try
            {
                System.Diagnostics.Process.Start(System.Windows.Forms.Application.ExecutablePath);
            }
            catch
            {
                try
                {
                    Global.StartWebServer();
                }
                catch
                {
                }
                return false;
            }

            Thread.Sleep(1000);

            try
            {
                // Closed on the UI thread and waited for, so the Closing handler saves the settings
                // before the process is killed.
                this.Dispatcher.Invoke(() => this.Close());
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
            catch
            {
            }
            return true;
        }

        #endregion Auto Restart App

        #region Drag & Drop Command Tab

        private void TabItem_Drag(object sender, MouseEventArgs e)
        {
            // The dragged TabItem is itself the drag payload, read back in TabItem_Drop by its
            // type.
            TabItem item = sender as TabItem;
            if (item == null)
            {
                return;
            }
            if (Mouse.PrimaryDevice.LeftButton == MouseButtonState.Pressed)
            {
                DragDrop.DoDragDrop(item, item, DragDropEffects.All);
            }
        }

        /// <summary>
        /// Each list moves the source item to the target's position, using indices taken before
        /// removal. For [A,B,C], dropping A on C removes index 0 and inserts at 2, giving [B,C,A];
        /// dropping C on A gives [C,A,B]. An index of -1 in any list ends the method, leaving the
        /// later lists unchanged.
        /// </summary>
        private void TabItem_Drop(object sender, DragEventArgs e)
        {
            TabItem target = sender as TabItem;
            TabItem src = e.Data.GetData(typeof(TabItem)) as TabItem;
            if (target == null || src == null)
            {
                return;
            }
            if (target.Equals(src))
            {
                return;
            }

            QueryViewModel targetQuery = target.Content as QueryViewModel;
            QueryViewModel srcQuery = src.Content as QueryViewModel;
            if (targetQuery == null || srcQuery == null)
            {
                return;
            }

            int targetIndex = AppSetting.Instance.QuerySetting.QueryList.FindIndex(x => x.Query.Id == targetQuery.Query.Id);
            int srcIndex = AppSetting.Instance.QuerySetting.QueryList.FindIndex(x => x.Query.Id == srcQuery.Query.Id);
            if (targetIndex == -1 || srcIndex == -1)
            {
                return;
            }
            QueryViewModel querySrcInAppSetting = AppSetting.Instance.QuerySetting.QueryList[srcIndex];
            AppSetting.Instance.QuerySetting.QueryList.RemoveAt(srcIndex);
            AppSetting.Instance.QuerySetting.QueryList.Insert(targetIndex, querySrcInAppSetting);
            // Saved before the display lists are touched, so the stored order changes even if a
            // later lookup fails.
            AppSetting.Instance.Save();

            targetIndex = Global.LayoutViewModel.FindDisplayQueryIndex(targetQuery);
            srcIndex = Global.LayoutViewModel.FindDisplayQueryIndex(srcQuery);
            if (targetIndex == -1 || srcIndex == -1)
            {
                return;
            }
            QueryViewModel querySrcInDisplayTabs = Global.LayoutViewModel.DisplayQueryTabs[srcIndex];
            Global.LayoutViewModel.DisplayQueryTabs.RemoveAt(srcIndex);
            Global.LayoutViewModel.DisplayQueryTabs.Insert(targetIndex, querySrcInDisplayTabs);
            // Reselects the moved tab at its new position.
            Global.LayoutViewModel.SelectedQueryTabIndex = Global.LayoutViewModel.FindDisplayQueryIndex(querySrcInDisplayTabs);

            // The full tab list is matched by query Id rather than by instance.
            targetIndex = Global.LayoutViewModel.QueryTabs.FindIndex(x => x.Query.Id == targetQuery.Query.Id);
            srcIndex = Global.LayoutViewModel.QueryTabs.FindIndex(x => x.Query.Id == srcQuery.Query.Id);
            if (targetIndex == -1 || srcIndex == -1)
            {
                return;
            }
            QueryViewModel querySrcInQueryTabs = Global.LayoutViewModel.QueryTabs[srcIndex];
            Global.LayoutViewModel.QueryTabs.RemoveAt(srcIndex);
            Global.LayoutViewModel.QueryTabs.Insert(targetIndex, querySrcInQueryTabs);
        }

        #endregion Drag & Drop Command Tab
    }
}
