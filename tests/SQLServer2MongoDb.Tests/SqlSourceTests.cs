using SQLServer2MongoDb.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    /// <summary>
    /// The names the source page lists for SQL Server tables and Excel sheets, which the sync reads
    /// FROM.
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
    }
}
