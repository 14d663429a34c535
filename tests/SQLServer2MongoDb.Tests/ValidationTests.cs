using System.Collections.Generic;
using SQLServer2MongoDb.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    public class ValidationTests
    {
        [Fact]
        public void ScheduleValidityFollowsItsFields()
        {
            var reports = new List<bool>();
            var schedule = new QueryScheduleModelUI(reports.Add);
            Assert.False(schedule.IsValidInfomation);
            schedule.FrequencyDailyEveryDays = 1;
            schedule.FrequencyWeeklyDays = 2;
            schedule.OccursEveryMinute = 5;
            Assert.True(schedule.IsValidInfomation);
        }
    }
}
