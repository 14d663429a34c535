/*
 * Holds one query's run schedule and works out when it should next run. A caller asks IsMatch with
 * a time; if no next run is stored yet, CalcNextProcessTime plans one from that time, and the
 * answer is whether that moment has been reached. NextProcessTime is the only state kept between
 * calls. IsMatch never moves it forward, so it stays reached until CalcNextProcessTime or
 * SetNextRunTime changes it. CalcNextProcessTime branches first on a once-a-day time versus an
 * every-N-minutes window, then on daily, weekly or monthly frequency, and reads the chosen
 * weekdays and months as bit flags.
 */
using System;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Base.Model;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Adds a stored next run time, an error callback and the scheduling math to the schedule
    /// settings, which are all properties of the base type.
    /// </summary>
    public class QueryScheduleModelUI : QueryScheduleModel
    {
        /// <summary>
        /// Callback given to the constructor; ErrorValueChanged passes the error state to it, and
        /// it may be null.
        /// </summary>
        private Action<Boolean> _onErrorValueChanged;

        /// <summary>
        /// Next moment the schedule is due. Null means no run has been planned yet, so IsMatch
        /// computes one before comparing and CalcNextProcessTime uses its first-run handling.
        /// </summary>
        public DateTime? NextProcessTime { get; set; }

        /// <summary>
        /// Reports whether any of the ten schedule settings differ from src. NextProcessTime is
        /// left out, so two schedules set up the same way but planned for different moments count
        /// as unchanged. Nullable settings compare as lifted values: null against a value counts as
        /// a change, and null against null does not.
        /// </summary>
        public bool IsChange(QueryScheduleModelUI src)
        {
            if (this.Enable != src.Enable ||
                this.FrequencyType != src.FrequencyType ||
                this.FrequencyDailyEveryDays != src.FrequencyDailyEveryDays ||
                this.FrequencyWeeklyDays != src.FrequencyWeeklyDays ||
                this.FrequencyMonthlyDays != src.FrequencyMonthlyDays ||
                this.OccursFrequencyType != src.OccursFrequencyType ||
                this.OccursOnceAt != src.OccursOnceAt ||
                this.OccursEveryMinute != src.OccursEveryMinute ||
                this.OccursEveryStartingTime != src.OccursEveryStartingTime ||
                this.OccursEveryEndingTime != src.OccursEveryEndingTime)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites this schedule's settings with src's and, unlike IsChange, also takes src's
        /// NextProcessTime, so the planned run carries over instead of being replanned. The
        /// callback is not copied.
        /// </summary>
        public void CopyFrom(QueryScheduleModelUI src)
        {
            this.Enable = src.Enable;
            this.FrequencyType = src.FrequencyType;
            this.FrequencyDailyEveryDays = src.FrequencyDailyEveryDays;
            this.FrequencyWeeklyDays = src.FrequencyWeeklyDays;
            this.FrequencyMonthlyDays = src.FrequencyMonthlyDays;
            this.OccursFrequencyType = src.OccursFrequencyType;
            this.OccursOnceAt = src.OccursOnceAt;
            this.OccursEveryMinute = src.OccursEveryMinute;
            this.OccursEveryStartingTime = src.OccursEveryStartingTime;
            this.OccursEveryEndingTime = src.OccursEveryEndingTime;
            this.NextProcessTime = src.NextProcessTime;
        }

        /// <summary>
        /// Forwards the error state to the constructor's callback and does nothing when none was
        /// given.
        /// </summary>
        public override void ErrorValueChanged(bool isError)
        {
            if (_onErrorValueChanged != null)
                _onErrorValueChanged(isError);
        }

        /// <summary>
        /// Checks against the local clock; the overload that takes a time lets a fixed moment be
        /// tested.
        /// </summary>
        public bool IsMatch() { return IsMatch(DateTime.Now); }
        public bool IsMatch(DateTime dateTime)
        {
            return IsMatchProc(dateTime);
        }
        /// <summary>
        /// Plans a first run from dateTime when none exists, then reports due when dateTime is at
        /// or after NextProcessTime. For example, with a next run of 09:00, a check at 08:59 gives
        /// false and one at 09:00 gives true. Every later check keeps giving true until the stored
        /// time moves.
        /// </summary>
        private bool IsMatchProc(DateTime dateTime)
        {
            if (!NextProcessTime.HasValue)
                CalcNextProcessTime(dateTime);

            if (dateTime < NextProcessTime.Value)
                return false;

            return true;
        }

        /// <summary>
        /// Sets NextProcessTime from dateTime and, when one is already stored, from that stored
        /// value too. Whether NextProcessTime is null decides between first-run and follow-up
        /// handling, so calling this with a run already planned moves to the slot after it. Times
        /// are built from year down to second, so milliseconds are dropped. The weekday and month
        /// loops stop only on a day or month whose flag is set in FrequencyWeeklyDays or
        /// FrequencyMonthlyDays. At least one flag must be set for them to finish.
        /// </summary>
        public void CalcNextProcessTime(DateTime dateTime)
        {
            // Once-at mode gives one run per chosen day, week day or month at OccursOnceAt's time
            // of day. OccursOnceAt is read with .Value, which throws InvalidOperationException
            // when it is null.
            if (this.OccursFrequencyType == OccursFrequencyTypeEnum.OccursOnceAt)
            {
                switch (this.FrequencyType)
                {
                    // The daily first run is today at OccursOnceAt's time, even when that time has
                    // already passed, and then IsMatch reports due at once. Later runs step
                    // FrequencyDailyEveryDays days from the stored run, not from dateTime.
                    case FrequencyTypeEnum.Dialy:
                        if (!NextProcessTime.HasValue)
                        {
                            NextProcessTime = new DateTime(
                                dateTime.Year,
                                dateTime.Month,
                                dateTime.Day,
                                this.OccursOnceAt.Value.Hour,
                                this.OccursOnceAt.Value.Minute,
                                this.OccursOnceAt.Value.Second);

                            if (NextProcessTime.Value.TimeOfDay < this.OccursOnceAt.Value.TimeOfDay)
                            {
                                NextProcessTime = new DateTime(
                                    NextProcessTime.Value.Year,
                                    NextProcessTime.Value.Month,
                                    NextProcessTime.Value.Day,
                                    this.OccursOnceAt.Value.Hour,
                                    this.OccursOnceAt.Value.Minute,
                                    this.OccursOnceAt.Value.Second);
                            }
                        }
                        else
                        {
                            // Example: a stored run at 06:00 with a setting of 2 gives the same
                            // time two days later. The rebuild after the add resets the time of
                            // day to OccursOnceAt's time whatever the stored time was.
                            NextProcessTime = NextProcessTime.Value.AddDays(this.FrequencyDailyEveryDays.Value);
                            NextProcessTime = new DateTime(
                                NextProcessTime.Value.Year,
                                NextProcessTime.Value.Month,
                                NextProcessTime.Value.Day,
                                this.OccursOnceAt.Value.Hour,
                                this.OccursOnceAt.Value.Minute,
                                this.OccursOnceAt.Value.Second);
                        }

                        break;

                    case FrequencyTypeEnum.Weekly:
                        {
                            // The search starts on dateTime's date at the once-at time, or on the
                            // next day when a run was already planned. Today is therefore a
                            // candidate only on the first run, even if its time has passed.
                            DateTime addDateTime = new DateTime(
                                 dateTime.Year,
                                 dateTime.Month,
                                 dateTime.Day,
                                 this.OccursOnceAt.Value.Hour,
                                 this.OccursOnceAt.Value.Minute,
                                 this.OccursOnceAt.Value.Second);

                            if (NextProcessTime.HasValue)
                            {
                                addDateTime = addDateTime.AddDays(1);
                            }

                            // Walks forward one day at a time until the weekday's flag is set.
                            // Example: with only Monday and Thursday set, a follow-up check on a
                            // Monday starts the search on Tuesday and stops on Thursday.
                            while (true)
                            {
                                FrequencyWeeklyEnum frequencyWeeklyValue = ConvertDayOfWeekToWeekly(addDateTime.DayOfWeek);

                                // (mask & flag) == flag holds only when every bit of that
                                // weekday's flag is set in FrequencyWeeklyDays.
                                if ((this.FrequencyWeeklyDays & (int)frequencyWeeklyValue) == (int)frequencyWeeklyValue)
                                {
                                    NextProcessTime = addDateTime;
                                    break;
                                }

                                addDateTime = addDateTime.AddDays(1);
                            }
                        }
                        break;

                    case FrequencyTypeEnum.Monthly:
                        {
                            // The same search runs by month. The day of month comes from dateTime,
                            // and a planned run moves the start one month on. AddMonths clamps the
                            // day to the month's length, so the 31st becomes the 30th in a 30-day
                            // month and stays there in later steps.
                            DateTime addDateTime = new DateTime(
                                 dateTime.Year,
                                 dateTime.Month,
                                 dateTime.Day,
                                 this.OccursOnceAt.Value.Hour,
                                 this.OccursOnceAt.Value.Minute,
                                 this.OccursOnceAt.Value.Second);

                            if (NextProcessTime.HasValue)
                            {
                                addDateTime = addDateTime.AddMonths(1);
                            }

                            // Stops on the first month whose flag is set in FrequencyMonthlyDays,
                            // at most eleven steps past the starting month when any flag is set.
                            while (true)
                            {
                                FrequencyMonthlyEnum frequencyMonthlyValue = ConvertMonthToMonthly(addDateTime.Month);

                                if ((this.FrequencyMonthlyDays & (int)frequencyMonthlyValue) == (int)frequencyMonthlyValue)
                                {
                                    NextProcessTime = addDateTime;
                                    break;
                                }

                                addDateTime = addDateTime.AddMonths(1);
                            }
                        }

                        break;
                }
            }
            else
            {
                // Every-N-minutes mode repeats runs OccursEveryMinute minutes apart inside the
                // daily window from OccursEveryStartingTime to OccursEveryEndingTime. All three
                // are read with .Value here.
                switch (this.FrequencyType)
                {
                    case FrequencyTypeEnum.Dialy:
                        // On the first run, a check inside the window plans a run at dateTime
                        // itself, so IsMatch is due at once. Before the window it waits for
                        // today's start. After the end it waits for tomorrow's start, and
                        // FrequencyDailyEveryDays is not applied.
                        if (!NextProcessTime.HasValue)
                        {
                            NextProcessTime = new DateTime(
                                dateTime.Year,
                                dateTime.Month,
                                dateTime.Day,
                                dateTime.Hour,
                                dateTime.Minute,
                                dateTime.Second);

                            // Example with a window of 08:00 to 18:00: a check at 07:30 gives
                            // 08:00 today, 12:10 keeps 12:10, and 19:00 gives 08:00 tomorrow. A
                            // check at exactly 18:00 is not past the end and stays as it is.
                            if (NextProcessTime.Value.TimeOfDay < this.OccursEveryStartingTime.Value.TimeOfDay)
                            {
                                NextProcessTime = new DateTime(
                                    dateTime.Year,
                                    dateTime.Month,
                                    dateTime.Day,
                                    this.OccursEveryStartingTime.Value.Hour,
                                    this.OccursEveryStartingTime.Value.Minute,
                                    this.OccursEveryStartingTime.Value.Second);
                            }
                            else if(NextProcessTime.Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                            {
                                NextProcessTime = new DateTime(
                                    dateTime.Year,
                                    dateTime.Month,
                                    dateTime.Day,
                                    this.OccursEveryStartingTime.Value.Hour,
                                    this.OccursEveryStartingTime.Value.Minute,
                                    this.OccursEveryStartingTime.Value.Second).AddDays(1);
                            }
                        }
                        else
                        {
                            // Follow-up runs count the interval from dateTime, not from the stored
                            // run, so a late check pushes later runs back by the same delay.
                            // Example: a 30-minute interval and a check at 10:07 give 10:37.
                            NextProcessTime = new DateTime(
                                    dateTime.Year,
                                    dateTime.Month,
                                    dateTime.Day,
                                    dateTime.Hour,
                                    dateTime.Minute,
                                    dateTime.Second).AddMinutes(this.OccursEveryMinute.Value);

                            // A step past the window's end or past midnight ends the day's runs.
                            // For example, with an end of 18:00 and a 30-minute interval, a check
                            // at 17:45 gives 18:15. That passes the end, so the next run becomes
                            // the starting time FrequencyDailyEveryDays days after dateTime's date.
                            if (NextProcessTime.Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay || NextProcessTime.Value.Date > dateTime.Date)
                            {
                                NextProcessTime = new DateTime(
                                    dateTime.Year,
                                    dateTime.Month,
                                    dateTime.Day,
                                    this.OccursEveryStartingTime.Value.Hour,
                                    this.OccursEveryStartingTime.Value.Minute,
                                    this.OccursEveryStartingTime.Value.Second).AddDays(this.FrequencyDailyEveryDays.Value);
                            }
                        }



                        break;



                    case FrequencyTypeEnum.Weekly:
                        // The first weekly run depends on whether dateTime's weekday is selected:
                        // an unselected day starts a search, and a selected day is clamped to the
                        // window.
                        if (!NextProcessTime.HasValue)
                        {
                            NextProcessTime = new DateTime(
                                dateTime.Year,
                                dateTime.Month,
                                dateTime.Day,
                                dateTime.Hour,
                                dateTime.Minute,
                                dateTime.Second);

                            FrequencyWeeklyEnum frequencyWeeklyValue = ConvertDayOfWeekToWeekly(NextProcessTime.Value.DayOfWeek);

                            #region 요일이 프로세스 진행하는 모드가 아니면 다음 진행요일을 가져온다.
                            if ((this.FrequencyWeeklyDays & (int)frequencyWeeklyValue) != (int)frequencyWeeklyValue)
                            {
                                // The search moves forward whole days from dateTime, keeping its
                                // time, and the found day then gets the starting time. Example:
                                // with only Wednesday set, a check on Monday at 15:20 steps
                                // through Tuesday to Wednesday and gives Wednesday at the window's
                                // start.
                                while (true)
                                {
                                    frequencyWeeklyValue = ConvertDayOfWeekToWeekly(NextProcessTime.Value.DayOfWeek);

                                    if ((this.FrequencyWeeklyDays & (int)frequencyWeeklyValue) == (int)frequencyWeeklyValue)
                                    {
                                        NextProcessTime = new DateTime(
                                            this.NextProcessTime.Value.Year,
                                            this.NextProcessTime.Value.Month,
                                            this.NextProcessTime.Value.Day,
                                            this.OccursEveryStartingTime.Value.Hour,
                                            this.OccursEveryStartingTime.Value.Minute,
                                            this.OccursEveryStartingTime.Value.Second);

                                        break;
                                    }
                                    else
                                    {
                                        NextProcessTime = this.NextProcessTime.Value.AddDays(1);
                                    }
                                }
                            }
                            #endregion
                            else
                            {
                                // Today is selected, so the time is clamped to the window the same
                                // way as the daily case. After the end, the run moves to the
                                // starting time of the next selected day.
                                if (NextProcessTime.Value.TimeOfDay < this.OccursEveryStartingTime.Value.TimeOfDay)
                                {
                                    NextProcessTime = new DateTime(
                                        NextProcessTime.Value.Year,
                                        NextProcessTime.Value.Month,
                                        NextProcessTime.Value.Day,
                                        this.OccursEveryStartingTime.Value.Hour,
                                        this.OccursEveryStartingTime.Value.Minute,
                                        this.OccursEveryStartingTime.Value.Second);
                                }
                                else if (NextProcessTime.Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                                {
                                    // Example: Friday at 19:00, with Monday and Friday set and an
                                    // 18:00 end, first gives Saturday at the start. The loop then
                                    // steps through Sunday to Monday, and the start time is kept
                                    // because AddDays leaves the time of day alone.
                                    DateTime newEveryStarting = new DateTime(
                                        NextProcessTime.Value.Year,
                                        NextProcessTime.Value.Month,
                                        NextProcessTime.Value.Day,
                                        this.OccursEveryStartingTime.Value.Hour,
                                        this.OccursEveryStartingTime.Value.Minute,
                                        this.OccursEveryStartingTime.Value.Second);

                                    NextProcessTime = newEveryStarting.AddDays(1);

                                    while ((this.FrequencyWeeklyDays & (int)ConvertDayOfWeekToWeekly(NextProcessTime.Value.DayOfWeek)) != (int)ConvertDayOfWeekToWeekly(NextProcessTime.Value.DayOfWeek))
                                    {
                                        NextProcessTime = NextProcessTime.Value.AddDays(1);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Follow-up weekly runs step from dateTime as in the daily case. While
                            // the result stays inside the window on the same day, the weekday
                            // flags are not checked again.
                            NextProcessTime = new DateTime(
                                    dateTime.Year,
                                    dateTime.Month,
                                    dateTime.Day,
                                    dateTime.Hour,
                                    dateTime.Minute,
                                    dateTime.Second).AddMinutes(this.OccursEveryMinute.Value);

                            if (NextProcessTime.Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay || NextProcessTime.Value.Date > dateTime.Date)
                            {
                                DateTime newStartTime = new DateTime(
                                    dateTime.Year,
                                    dateTime.Month,
                                    dateTime.Day,
                                    this.OccursEveryStartingTime.Value.Hour,
                                    this.OccursEveryStartingTime.Value.Minute,
                                    this.OccursEveryStartingTime.Value.Second);

                                // When a step passes the window's end or midnight, the search
                                // begins tomorrow. Each candidate day gets the starting time, and
                                // the first selected day wins.
                                NextProcessTime = newStartTime.AddDays(1);

                                while (true)
                                {
                                    FrequencyWeeklyEnum frequencyWeeklyValue = ConvertDayOfWeekToWeekly(NextProcessTime.Value.DayOfWeek);

                                    if ((this.FrequencyWeeklyDays & (int)frequencyWeeklyValue) == (int)frequencyWeeklyValue)
                                    {
                                        NextProcessTime = new DateTime(
                                            this.NextProcessTime.Value.Year,
                                            this.NextProcessTime.Value.Month,
                                            this.NextProcessTime.Value.Day,
                                            this.OccursEveryStartingTime.Value.Hour,
                                            this.OccursEveryStartingTime.Value.Minute,
                                            this.OccursEveryStartingTime.Value.Second);

                                        break;
                                    }
                                    else
                                    {
                                        NextProcessTime = this.NextProcessTime.Value.AddDays(1);
                                    }
                                }
                            }
                        }
                        break;

                    case FrequencyTypeEnum.Monthly:
                        if (!NextProcessTime.HasValue)
                        {
                            // The first monthly run depends on whether dateTime's month is
                            // selected, the same way the weekday decides for weekly.
                            NextProcessTime = new DateTime(
                                dateTime.Year,
                                dateTime.Month,
                                dateTime.Day,
                                dateTime.Hour,
                                dateTime.Minute,
                                dateTime.Second);

                            FrequencyMonthlyEnum frequencyMonthlyValue = ConvertMonthToMonthly(NextProcessTime.Value.Month);

                            #region 월이 프로세스 진행하는 달이 아니면 다음 진행월을 가져온다.
                            if ((this.FrequencyMonthlyDays & (int)frequencyMonthlyValue) != (int)frequencyMonthlyValue)
                            {
                                // Steps whole months from dateTime, keeping its day of month
                                // (clamped by AddMonths) and its time, and then sets the starting
                                // time. The run lands on that day number, not on the first of the
                                // month. Example: a check on the 15th of an unselected month, when
                                // the next month is selected, gives the 15th of that month at the
                                // start.
                                while (true)
                                {
                                    frequencyMonthlyValue = ConvertMonthToMonthly(NextProcessTime.Value.Month);

                                    if ((this.FrequencyMonthlyDays & (int)frequencyMonthlyValue) == (int)frequencyMonthlyValue)
                                    {
                                        NextProcessTime = new DateTime(
                                            this.NextProcessTime.Value.Year,
                                            this.NextProcessTime.Value.Month,
                                            this.NextProcessTime.Value.Day,
                                            this.OccursEveryStartingTime.Value.Hour,
                                            this.OccursEveryStartingTime.Value.Minute,
                                            this.OccursEveryStartingTime.Value.Second);

                                        break;
                                    }
                                    else
                                    {
                                        NextProcessTime = this.NextProcessTime.Value.AddMonths(1);
                                    }
                                }
                            }
                            #endregion
                            else
                            {
                                // This month is selected, so the window is clamped the same way as
                                // daily. After the end, the run moves one day, and on by whole
                                // months while that day falls in an unselected month.
                                if (NextProcessTime.Value.TimeOfDay < this.OccursEveryStartingTime.Value.TimeOfDay)
                                {
                                    NextProcessTime = new DateTime(
                                        NextProcessTime.Value.Year,
                                        NextProcessTime.Value.Month,
                                        NextProcessTime.Value.Day,
                                        this.OccursEveryStartingTime.Value.Hour,
                                        this.OccursEveryStartingTime.Value.Minute,
                                        this.OccursEveryStartingTime.Value.Second);
                                }
                                else if (NextProcessTime.Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                                {
                                    // Example: a check late on the last day of a selected month,
                                    // when the next month is unselected, moves first to the 1st of
                                    // the next month. The loop then carries it to the 1st of the
                                    // following selected month at the start.
                                    DateTime newEveryStarting = new DateTime(
                                        NextProcessTime.Value.Year,
                                        NextProcessTime.Value.Month,
                                        NextProcessTime.Value.Day,
                                        this.OccursEveryStartingTime.Value.Hour,
                                        this.OccursEveryStartingTime.Value.Minute,
                                        this.OccursEveryStartingTime.Value.Second);

                                    NextProcessTime = newEveryStarting.AddDays(1);

                                    while ((this.FrequencyMonthlyDays & (int)ConvertMonthToMonthly(NextProcessTime.Value.Month)) != (int)ConvertMonthToMonthly(NextProcessTime.Value.Month))
                                    {
                                        NextProcessTime = NextProcessTime.Value.AddMonths(1);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Follow-up monthly runs also step from dateTime. Only passing the
                            // window's end or midnight moves the run to another month.
                            NextProcessTime = new DateTime(
                                    dateTime.Year,
                                    dateTime.Month,
                                    dateTime.Day,
                                    dateTime.Hour,
                                    dateTime.Minute,
                                    dateTime.Second).AddMinutes(this.OccursEveryMinute.Value);

                            if (NextProcessTime.Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay || NextProcessTime.Value.Date > dateTime.Date)
                            {
                                DateTime newStartTime = new DateTime(
                                    dateTime.Year,
                                    dateTime.Month,
                                    dateTime.Day,
                                    this.OccursEveryStartingTime.Value.Hour,
                                    this.OccursEveryStartingTime.Value.Minute,
                                    this.OccursEveryStartingTime.Value.Second);

                                // Past the window's end or midnight, the next run moves a whole
                                // month ahead at the starting time. Then it skips further months
                                // until a selected one is found.
                                NextProcessTime = newStartTime.AddMonths(1);

                                // The day of month comes from dateTime, and AddMonths clamps it,
                                // so a window passed on the 31st leads to the 30th of a 30-day
                                // month.
                                while (true)
                                {
                                    FrequencyMonthlyEnum frequencyMonthlyValue = ConvertMonthToMonthly(NextProcessTime.Value.Month);

                                    if ((this.FrequencyMonthlyDays & (int)frequencyMonthlyValue) == (int)frequencyMonthlyValue)
                                    {
                                        NextProcessTime = new DateTime(
                                            this.NextProcessTime.Value.Year,
                                            this.NextProcessTime.Value.Month,
                                            this.NextProcessTime.Value.Day,
                                            this.OccursEveryStartingTime.Value.Hour,
                                            this.OccursEveryStartingTime.Value.Minute,
                                            this.OccursEveryStartingTime.Value.Second);

                                        break;
                                    }
                                    else
                                    {
                                        NextProcessTime = this.NextProcessTime.Value.AddMonths(1);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Maps the .NET weekday to its flag in FrequencyWeeklyDays. Sunday is the default branch,
        /// so every DayOfWeek value gets a flag.
        /// </summary>
        private FrequencyWeeklyEnum ConvertDayOfWeekToWeekly(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday: return FrequencyWeeklyEnum.Monday;
                case DayOfWeek.Tuesday: return FrequencyWeeklyEnum.Tuesday;
                case DayOfWeek.Wednesday: return FrequencyWeeklyEnum.Wednesday;
                case DayOfWeek.Thursday: return FrequencyWeeklyEnum.Thursday;
                case DayOfWeek.Friday: return FrequencyWeeklyEnum.Friday;
                case DayOfWeek.Saturday: return FrequencyWeeklyEnum.Saturday;
                default: return FrequencyWeeklyEnum.Sunday;
            }
        }

        /// <summary>
        /// Maps a month number to its flag in FrequencyMonthlyDays. 12 falls to the default, as
        /// would any number outside 1 to 11, but DateTime.Month only yields 1 to 12.
        /// </summary>
        private FrequencyMonthlyEnum ConvertMonthToMonthly(int month)
        {
            switch (month)
            {
                case 1: return FrequencyMonthlyEnum.January;
                case 2: return FrequencyMonthlyEnum.February;
                case 3: return FrequencyMonthlyEnum.March;
                case 4: return FrequencyMonthlyEnum.April;
                case 5: return FrequencyMonthlyEnum.May;
                case 6: return FrequencyMonthlyEnum.June;
                case 7: return FrequencyMonthlyEnum.July;
                case 8: return FrequencyMonthlyEnum.August;
                case 9: return FrequencyMonthlyEnum.September;
                case 10: return FrequencyMonthlyEnum.October;
                case 11: return FrequencyMonthlyEnum.November;
                default: return FrequencyMonthlyEnum.December;
            }
        }

        /// <summary>
        /// Replaces the planned run directly. Passing null makes the next IsMatch or
        /// CalcNextProcessTime plan again as a first run from the time it is given.
        /// </summary>
        public void SetNextRunTime(DateTime? value)
        {
            this.NextProcessTime = value;
        }

        /// <summary>
        /// The callback may be null, because ErrorValueChanged checks for that before calling it.
        /// </summary>
        public QueryScheduleModelUI(Action<Boolean> OnErrorValueChanged)
        {
            this._onErrorValueChanged = OnErrorValueChanged;
        }

        #region Validation
        /// <summary>
        /// Newtonsoft.Json skips this property when serializing and deserializing, so it never
        /// appears in the JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore()]
        public bool IsValidInfomation
        {
            get
            {
                // All three values must be positive, whatever FrequencyType and
                // OccursFrequencyType are set to. FrequencyMonthlyDays and the time fields are not
                // checked. A null FrequencyDailyEveryDays or OccursEveryMinute fails the check,
                // because a lifted comparison with null is false.
                if (this.FrequencyDailyEveryDays > 0 && this.FrequencyWeeklyDays > 0 && this.OccursEveryMinute > 0)
                    return true;
                else
                    return false;
            }
        }
        #endregion
    }
}
