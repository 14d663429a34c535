using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Globalization;
using System.Windows;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Lets the user set the value the next run of the query continues from. The value takes the
    /// type the start value of the order column has: DateTime for date columns, long otherwise.
    /// </summary>
    public partial class ResetQueryWindow : Window
    {
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private readonly QueryViewModel _query;

        public ResetQueryWindow(QueryViewModel query)
        {
            InitializeComponent();
            _query = query;

            var column = query.InsertAndUpdateInfo.OrderColumnSelected;
            this.Title = "Reset query " + query.Query.DisplayName;
            orderColumnTxt.Text = "Order column: " + (column == null ? "" : $"{column.SQLColumnName} ({column.SQLColumnDataTypeName})");
            lastOrderValueTxt.Text = "Last order value: " + ToText(query.LastOrderValue);
            orderValueTxt.Text = ToText(query.LastOrderValue);
        }

        private bool IsDateTimeColumn => _query.InsertAndUpdateInfo.IsVisibleStartValueDateTime;

        private static string ToText(object value)
        {
            if (value is DateTime dateTime) return dateTime.ToString(DateTimeFormat);
            return value == null ? "" : value.ToString();
        }

        private void StartValueButton_Click(object sender, RoutedEventArgs e)
        {
            orderValueTxt.Text = ToText(_query.InsertAndUpdateInfo.GetStartOrderValue());
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            object value;
            string text = orderValueTxt.Text.Trim();
            if (IsDateTimeColumn)
            {
                if (!DateTime.TryParseExact(text, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime)
                    && !DateTime.TryParse(text, out dateTime))
                {
                    System.Windows.Forms.MessageBox.Show("Please enter a date time value, for example " + DateTime.Now.ToString(DateTimeFormat));
                    return;
                }
                value = dateTime;
            }
            else
            {
                if (!long.TryParse(text, out long number))
                {
                    System.Windows.Forms.MessageBox.Show("Please enter an integer value!");
                    return;
                }
                value = number;
            }

            _query.LastOrderValue = value;
            AppSetting.Instance.SaveLastOrderKey(_query);
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
