using System;
using System.Runtime.Serialization;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    public class SqlServerSourceTests
    {
        [Fact]
        public void ADatabaseTimeIsReadInTheServerZone()
        {
            // Built without its constructor, which reads the layout view model that does not load
            // under Mono.
            var connection = (SQLConnectionModelUI)FormatterServices.GetUninitializedObject(typeof(SQLConnectionModelUI));
            connection.SQLServerTimeZone = TimeZoneInfo.CreateCustomTimeZone("Server", TimeSpan.FromHours(7), "Server", "Server");
            var read = new DateTime(2020, 3, 5, 12, 0, 0, DateTimeKind.Unspecified);
            var utc = new DateTime(2020, 3, 5, 5, 0, 0, DateTimeKind.Utc);
            Assert.Equal(utc, SQLServerHelper.ConvertToUnitTime(read, connection));
            Assert.Equal(utc, SQLServerHelper.ConvertToUnitTimeNull(read, connection));
        }
    }
}
