using System;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    /// <summary>
    /// A query's next run time, as QueryServiceInfomation asks for it before and after each run.
    /// </summary>
    public class ScheduleTests
    {
        private static readonly DateTime Sunday = new DateTime(2026, 12, 13, 15, 0, 0);

        [Fact]
        public void DailyOnceRunsTodayAtItsTimeThenEveryNDays()
        {
            var schedule = new QueryScheduleModelUI(null)
            {
                FrequencyType = FrequencyTypeEnum.Dialy,
                OccursFrequencyType = OccursFrequencyTypeEnum.OccursOnceAt,
                OccursOnceAt = new DateTime(2000, 1, 1, 9, 30, 0),
                FrequencyDailyEveryDays = 2
            };

            Assert.True(schedule.IsMatch(Sunday));
            Assert.Equal(new DateTime(2026, 12, 13, 9, 30, 0), schedule.NextProcessTime);

            schedule.CalcNextProcessTime(Sunday);
            Assert.Equal(new DateTime(2026, 12, 15, 9, 30, 0), schedule.NextProcessTime);
            Assert.False(schedule.IsMatch(Sunday));
        }

        [Fact]
        public void AScheduleThatIsOnlyTickedRunsDailyAtMidnight()
        {
            var schedule = new QueryScheduleModelUI(null) { Enable = true };
            Assert.True(schedule.IsValidInfomation);
            Assert.True(schedule.IsMatch(Sunday));
            schedule.CalcNextProcessTime(Sunday);
            Assert.Equal(Sunday.Date.AddDays(1), schedule.NextProcessTime);
        }

        [Fact]
        public void RepeatingRunsStayInsideTheDailyWindow()
        {
            var schedule = new QueryScheduleModelUI(null)
            {
                FrequencyType = FrequencyTypeEnum.Dialy,
                OccursFrequencyType = OccursFrequencyTypeEnum.OccursEvery,
                OccursEveryMinute = 30,
                OccursEveryStartingTime = new DateTime(2000, 1, 1, 8, 0, 0),
                OccursEveryEndingTime = new DateTime(2000, 1, 1, 18, 0, 0),
                FrequencyDailyEveryDays = 1
            };

            schedule.CalcNextProcessTime(Sunday.Date.AddHours(7));
            Assert.Equal(Sunday.Date.AddHours(8), schedule.NextProcessTime);

            schedule.CalcNextProcessTime(Sunday.Date.AddHours(10));
            Assert.Equal(Sunday.Date.AddHours(10.5), schedule.NextProcessTime);

            schedule.CalcNextProcessTime(Sunday.Date.AddHours(17.75));
            Assert.Equal(Sunday.Date.AddDays(1).AddHours(8), schedule.NextProcessTime);

            schedule.SetNextRunTime(null);
            schedule.CalcNextProcessTime(Sunday.Date.AddHours(19));
            Assert.Equal(Sunday.Date.AddDays(1).AddHours(8), schedule.NextProcessTime);

            // A step past midnight waits for the next day's window.
            schedule.OccursEveryMinute = 600;
            schedule.CalcNextProcessTime(Sunday.Date.AddHours(17));
            Assert.Equal(Sunday.Date.AddDays(1).AddHours(8), schedule.NextProcessTime);
        }

        [Fact]
        public void RepeatingWeeklyAndMonthlyRunsStayOnTheChosenDaysInsideTheWindow()
        {
            var weekly = new QueryScheduleModelUI(null)
            {
                FrequencyType = FrequencyTypeEnum.Weekly,
                OccursFrequencyType = OccursFrequencyTypeEnum.OccursEvery,
                OccursEveryMinute = 600,
                OccursEveryStartingTime = new DateTime(2000, 1, 1, 8, 0, 0),
                OccursEveryEndingTime = new DateTime(2000, 1, 1, 18, 0, 0),
                FrequencyWeeklyDays = (int)(FrequencyWeeklyEnum.Monday | FrequencyWeeklyEnum.Wednesday)
            };
            var monday = Sunday.Date.AddDays(1);
            weekly.CalcNextProcessTime(monday.AddHours(19));
            Assert.Equal(monday.AddDays(2).AddHours(8), weekly.NextProcessTime);
            weekly.CalcNextProcessTime(monday.AddDays(7).AddHours(17));
            Assert.Equal(monday.AddDays(9).AddHours(8), weekly.NextProcessTime);

            var monthly = new QueryScheduleModelUI(null)
            {
                FrequencyType = FrequencyTypeEnum.Monthly,
                OccursFrequencyType = OccursFrequencyTypeEnum.OccursEvery,
                OccursEveryMinute = 600,
                OccursEveryStartingTime = new DateTime(2000, 1, 1, 8, 0, 0),
                OccursEveryEndingTime = new DateTime(2000, 1, 1, 18, 0, 0),
                FrequencyMonthlyDays = (int)(FrequencyMonthlyEnum.March | FrequencyMonthlyEnum.August)
            };
            monthly.CalcNextProcessTime(new DateTime(2027, 3, 31, 19, 0, 0));
            Assert.Equal(new DateTime(2027, 8, 1, 8, 0, 0), monthly.NextProcessTime);
            monthly.CalcNextProcessTime(new DateTime(2027, 8, 10, 17, 0, 0));
            Assert.Equal(new DateTime(2028, 3, 10, 8, 0, 0), monthly.NextProcessTime);
        }

        [Fact]
        public void WeeklyAndMonthlyRunsOnlyOnTheChosenDaysAndMonths()
        {
            var weekly = new QueryScheduleModelUI(null)
            {
                FrequencyType = FrequencyTypeEnum.Weekly,
                OccursFrequencyType = OccursFrequencyTypeEnum.OccursOnceAt,
                OccursOnceAt = new DateTime(2000, 1, 1, 6, 0, 0),
                FrequencyWeeklyDays = (int)(FrequencyWeeklyEnum.Monday | FrequencyWeeklyEnum.Wednesday)
            };
            weekly.CalcNextProcessTime(Sunday);
            Assert.Equal(new DateTime(2026, 12, 14, 6, 0, 0), weekly.NextProcessTime);
            weekly.CalcNextProcessTime(weekly.NextProcessTime.Value);
            Assert.Equal(new DateTime(2026, 12, 16, 6, 0, 0), weekly.NextProcessTime);

            var monthly = new QueryScheduleModelUI(null)
            {
                FrequencyType = FrequencyTypeEnum.Monthly,
                OccursFrequencyType = OccursFrequencyTypeEnum.OccursOnceAt,
                OccursOnceAt = new DateTime(2000, 1, 1, 6, 0, 0),
                FrequencyMonthlyDays = (int)(FrequencyMonthlyEnum.March | FrequencyMonthlyEnum.August)
            };
            monthly.CalcNextProcessTime(Sunday);
            Assert.Equal(new DateTime(2027, 3, 13, 6, 0, 0), monthly.NextProcessTime);
            monthly.CalcNextProcessTime(monthly.NextProcessTime.Value);
            Assert.Equal(new DateTime(2027, 8, 13, 6, 0, 0), monthly.NextProcessTime);
        }
    }
}
