using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using System;
using System.Globalization;
using System.Text;

namespace SQLServer2MongoDb.Util
{
    /// <summary>
    /// Helper của phần mềm
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Chuyển đổi text thành text viết thường không dấu
        /// </summary>
        public static string ToUnsignedLowerText(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            text = text.ToLower();
            string normStr = text.Normalize(NormalizationForm.FormD);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < normStr.Length; i++)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(normStr[i]) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(normStr[i]);
                }
            }

            // 'đ' has no decomposed form, so removing marks leaves it, and it is mapped to 'd' by
            // hand.
            sb = sb.Replace('đ', 'd');

            // Line breaks go as in ExcelHelper.ToUnsignedLowerText, which the file readers compare
            // header cells with, so a column named by a wrapped header cell is found again.
            return sb.ToString().Normalize(NormalizationForm.FormD).Replace("\n", "");
        }

        /// <summary>
        /// Parses through ToString, so null, empty text and values outside the int range all give
        /// the default.
        /// </summary>
        public static int ParseInt(this object value, int defaultValue = -1)
        {
            if (value == null)
            {
                return defaultValue;
            }

            int output;
            bool success = int.TryParse(value.ToString(), out output);

            if (success)
            {
                return output;
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Deep clone object
        /// </summary>
        public static T DeepClone<T>(this T obj)
        {
            // Goes through JSON, so only what Json.NET serializes is copied, and T needs a
            // constructor it can use.
            return JsonConvert.DeserializeObject<T>(
                JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// So sánh giống nhau của 2 object
        /// </summary>
        public static bool IsEqualObject(object obj1, object obj2)
        {
            // Two nulls also count as not equal.
            if (obj1 == null || obj2 == null)
            {
                return false;
            }

            if (obj1 is string && obj2 is string)
            {
                return obj1.ToString().Trim() == obj2.ToString().Trim();
            }

            return JsonConvert.SerializeObject(obj1) == JsonConvert.SerializeObject(obj2);
        }

        /// <summary>
        /// So sánh giống nhau của 2 string
        /// </summary>
        /// <param name="obj1"></param>
        /// <param name="obj2"></param>
        /// <returns></returns>
        public static bool IsEqualString(object obj1, object obj2)
        {
            if (obj1 == null || obj2 == null)
            {
                return false;
            }

            return obj1.ToString().Trim() == obj2.ToString().Trim();
        }

        /// <summary>
        /// Thực thi gọi hàm từ 1 thread khác
        /// </summary>
        /// <param name="callBack"></param>
        public static void DispatcherInvoke(Action callBack)
        {
            Global.MainWindow.Dispatcher.Invoke(callBack);
        }

        /// <summary>
        /// Thực thi gọi hàm từ 1 thread khác
        /// </summary>
        /// <param name="callBack"></param>
        public static void DispatcherBeginInvoke(Action callBack)
        {
            Global.MainWindow.Dispatcher.BeginInvoke(callBack);
        }

        /// <summary>
        /// Tạo 1 thread mới
        /// </summary>
        public static void AsyncThread(Action worker, int sleepTime = 500)
        {
            // The worker runs on the UI thread after the delay, not on the new thread; the thread
            // only waits.
            new System.Threading.Thread(() =>
            {
                //Có delay để cho giao diện xử lý trước lúc thao tác logic
                System.Threading.Thread.Sleep(sleepTime);
                DispatcherBeginInvoke(() =>
                {
                    worker();
                });
            }).Start();
        }

        public static bool IsUrl(string text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out Uri uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }
    }
}
