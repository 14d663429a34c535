using System.Collections.Generic;
using SQLServer2MongoDb.Services;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    /// <summary>
    /// A sub query skips saving a row equal to the one it saved last (RunSubQuery's cache).
    /// </summary>
    public class SubQuerySyncTests
    {
        private static QueryServiceInfomation.RowInfo Row(object customerId)
        {
            return new QueryServiceInfomation.RowInfo
            {
                ColumnDatas = new List<ColumnDataObj>
                {
                    new ColumnDataObj { IsChecked = true, SQLColumnName = "cust_id", SelectedFieldItemText = "customerId", SQLDataValue = customerId }
                }
            };
        }

        [Fact]
        public void RowsWithoutASnapshotCompareTheirMappedColumns()
        {
            Assert.True(Row(5).EqualValues(Row(5)));
            Assert.False(Row(5).EqualValues(Row(6)));
        }
    }
}
