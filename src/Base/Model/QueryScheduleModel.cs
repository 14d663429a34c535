/*
 * Holds the schedule choices of one query as bindable properties, with defaults that make a newly
 * made schedule run daily across the whole day. Each setter stores its value and passes the
 * property's name to OnPropertyChanged. That name is also the key ValidateBindableBase uses to
 * find the property and check its validation attributes, so the string must match the property
 * name exactly. The setters do not compare against the old value, so assigning an equal value
 * still raises the change and any validation.
 */
using System;
using System.Linq;
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Base.Model
{
    /// <summary>
    /// The persisted schedule settings of a query; QueryScheduleModelUI adds the run-time calculation.
    /// </summary>
    public class QueryScheduleModel : ValidateBindableBase
    {
        private bool _enable;
        private FrequencyTypeEnum _frequencyType;
        // A schedule that is only ticked runs daily: every day, every weekday and month, once
        // at 00:00, or every 60 minutes through the whole day.
        private int? _frequencyDailyEveryDays = 1;
        /// <summary>
        /// The sum is taken over every member of the enum when the object is constructed, so adding
        /// a member to the enum changes this default.
        /// </summary>
        private int? _frequencyWeeklyDays = System.Enum.GetValues(typeof(FrequencyWeeklyEnum)).Cast<int>().Sum();
        private int? _frequencyMonthlyDays = System.Enum.GetValues(typeof(FrequencyMonthlyEnum)).Cast<int>().Sum();
        private OccursFrequencyTypeEnum _occursFrequencyType;
        /// <summary>
        /// DateTime.Today is read at construction, so the date part is the day the object is made
        /// and the time part is 00:00.
        /// </summary>
        private DateTime? _occursOnceAt = DateTime.Today;
        private int? _occursEveryMinute = 60;
        private DateTime? _occursEveryStartingTime = DateTime.Today;
        /// <summary>
        /// Today at 00:00 plus one day minus one second gives today at 23:59:59, so the default
        /// window ends one second before midnight.
        /// </summary>
        private DateTime? _occursEveryEndingTime = DateTime.Today.AddDays(1).AddSeconds(-1);

        public bool Enable
        {
            get => _enable;
            set
            {
                _enable = value;
                // A literal name rather than nameof, so renaming the property without changing
                // this string breaks both bindings and validation for it.
                OnPropertyChanged("Enable");
            }
        }

        public FrequencyTypeEnum FrequencyType
        {
            get => _frequencyType;
            set
            {
                _frequencyType = value;
                OnPropertyChanged("FrequencyType");
            }
        }

        public int? FrequencyDailyEveryDays
        {
            get => _frequencyDailyEveryDays;
            set
            {
                _frequencyDailyEveryDays = value;
                OnPropertyChanged("FrequencyDailyEveryDays");
            }
        }

        public int? FrequencyWeeklyDays
        {
            get => _frequencyWeeklyDays;
            set
            {
                _frequencyWeeklyDays = value;
                OnPropertyChanged("FrequencyWeeklyDays");
            }
        }

        public int? FrequencyMonthlyDays
        {
            get => _frequencyMonthlyDays;
            set
            {
                _frequencyMonthlyDays = value;
                OnPropertyChanged("FrequencyMonthlyDays");
            }
        }

        public OccursFrequencyTypeEnum OccursFrequencyType
        {
            get => _occursFrequencyType;
            set
            {
                _occursFrequencyType = value;
                OnPropertyChanged("OccursFrequencyType");
            }
        }

        public DateTime? OccursOnceAt
        {
            get => _occursOnceAt;
            set
            {
                _occursOnceAt = value;
                OnPropertyChanged("OccursOnceAt");
            }
        }

        public int? OccursEveryMinute
        {
            get => _occursEveryMinute;
            set
            {
                _occursEveryMinute = value;
                OnPropertyChanged("OccursEveryMinute");
            }
        }

        public DateTime? OccursEveryStartingTime
        {
            get => _occursEveryStartingTime;
            set
            {
                _occursEveryStartingTime = value;
                OnPropertyChanged("OccursEveryStartingTime");
            }
        }

        public DateTime? OccursEveryEndingTime
        {
            get => _occursEveryEndingTime;
            set
            {
                _occursEveryEndingTime = value;
                OnPropertyChanged("OccursEveryEndingTime");
            }
        }
    }
}
