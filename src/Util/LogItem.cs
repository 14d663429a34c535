/*
 * Builds colored, timestamped log entries for display, with one factory per log type, variants
 * that blank the time column, and a separator line.
 */
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Windows;
using System.Windows.Media;

namespace SQLServer2MongoDb.Util
{
    public class LogItem
    {
        public string Time { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Left at its default, Visible, by every factory except Separator, which collapses it.
        /// </summary>
        public Visibility VisibleTime { get; set; }
        public Brush ContentColor { get; set; }
        public LogTypeEnum LogType { get; set; }

        public LogItem(LogTypeEnum logType)
        {
            LogType = logType;
        }

        /// <summary>
        /// Maps a log type to its factory, and any type not listed falls back to Normal. No format
        /// arguments are passed, so content is used as is.
        /// </summary>
        public static LogItem Log(string content, LogTypeEnum type)
        {
            switch (type)
            {
                case LogTypeEnum.Success:
                    return Success(content);
                case LogTypeEnum.Error:
                    return Error(content);
                case LogTypeEnum.Normal:
                    return Normal(content);
                case LogTypeEnum.Info:
                    return Info(content);
                default:
                    return Normal(content);
            }
        }

        public static LogItem Error(string content, params object[] par)
        {
            // string.Format runs only when arguments are given, so braces in content need no
            // escaping when there are none. Time is DateTime.Now in the current culture's default
            // format, followed by ": ".
            return new LogItem(LogTypeEnum.Error)
            {
                Content = par.Length > 0 ? string.Format(content, par) : content,
                Time = DateTime.Now.ToString() + ": ",
                ContentColor = Brushes.Red
            };
        }

        /// <summary>
        /// When there is an inner exception, its message and stack trace are logged in place of the
        /// outer one; only one level is unwrapped.
        /// </summary>
        public static LogItem Error(Exception ex)
        {
            if (ex.InnerException != null)
                return Error(ex.InnerException.Message + "\n" + ex.InnerException.StackTrace);
            return Error(ex.Message + "\n" + ex.StackTrace);
        }

        public static LogItem Info(string content, params object[] par)
        {
            return new LogItem(LogTypeEnum.Info)
            {
                Content = par.Length > 0 ? string.Format(content, par) : content,
                Time = DateTime.Now.ToString() + ": ",
                ContentColor = Brushes.Blue
            };
        }

        public static LogItem Success(string content, params object[] par)
        {
            return new LogItem(LogTypeEnum.Success)
            {
                Content = par.Length > 0 ? string.Format(content, par) : content,
                Time = DateTime.Now.ToString() + ": ",
                ContentColor = Brushes.Green
            };
        }

        public static LogItem Normal(string content, params object[] par)
        {
            return new LogItem(LogTypeEnum.Normal)
            {
                Content = par.Length > 0 ? string.Format(content, par) : content,
                Time = DateTime.Now.ToString() + ": ",
                ContentColor = Brushes.Black,
            };
        }

        /// <summary>
        /// Time is a run of spaces rather than a timestamp, so the time column is present but
        /// empty.
        /// </summary>
        public static LogItem NorTimeNormal(string content, params object[] par)
        {
            return new LogItem(LogTypeEnum.Normal)
            {
                Content = par.Length > 0 ? string.Format(content, par) : content,
                Time = "                                       ",
                ContentColor = Brushes.Black
            };
        }

        /// <summary>
        /// Red like Error, but LogType stays Normal, so anything filtering by LogType treats it as
        /// a normal entry.
        /// </summary>
        public static LogItem NorTimeError(string content, params object[] par)
        {
            return new LogItem(LogTypeEnum.Normal)
            {
                Content = par.Length > 0 ? string.Format(content, par) : content,
                Time = "                                       ",
                ContentColor = Brushes.Red
            };
        }

        /// <summary>
        /// Time is left null and its column is hidden through VisibleTime.
        /// </summary>
        public static LogItem Separator()
        {
            return new LogItem(LogTypeEnum.Normal)
            {
                Content = "--------------------------------------------------------",
                VisibleTime = Visibility.Collapsed,
                ContentColor = Brushes.Black,
            };
        }
    }
}
