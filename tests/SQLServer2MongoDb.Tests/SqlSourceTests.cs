using System;
using System.Runtime.Serialization;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    /// <summary>
    /// The names the source page lists for SQL Server tables and Excel sheets, which the sync reads
    /// FROM, and the times it reads.
    /// </summary>
    public class SqlSourceTests
    {
        [Fact]
        public void TableNamesKeepTheirCharactersAndSheetsDropTheirSuffix()
        {
            Assert.Equal("[dbo].[CRONUS$Customer]", SQLTableAndViewModel.MakeTable("dbo", "CRONUS$Customer").Name);
            Assert.Equal("[dbo].[O'Brien]", SQLTableAndViewModel.MakeTable("dbo", "O'Brien").Name);
            Assert.Equal("[dbo].[CRONUS$Customer]", SQLTableAndViewModel.MakeView("dbo", "CRONUS$Customer").Name);

            Assert.Equal("[Book].[Sheet1]", SQLTableAndViewModel.MakeTable("Book", "Sheet1$").Name);
            Assert.Equal("[Book].[My Sheet]", SQLTableAndViewModel.MakeTable("Book", "'My Sheet$'").Name);
            Assert.Equal("Sheet1$", SQLTableAndViewModel.MakeTable("Book", "Sheet1$").NaturalName);
        }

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
