using System;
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
        private int? _frequencyDailyEveryDays;
        private int? _frequencyWeeklyDays;
        private int? _frequencyMonthlyDays;
        private OccursFrequencyTypeEnum _occursFrequencyType;
        private DateTime? _occursOnceAt;
        private int? _occursEveryMinute;
        private DateTime? _occursEveryStartingTime;
        private DateTime? _occursEveryEndingTime;

        public bool Enable
        {
            get => _enable;
            set
            {
                _enable = value;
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
