using System.Collections.Generic;
using System.Linq;
using SQLServer2MongoDb.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    /// <summary>
    /// Data-annotation validation of the wizard's models and the error callbacks that drive its
    /// Next/Finish flags (SQLConnectionModelUI reads the layout view model, which does not load
    /// under Mono).
    /// </summary>
    public class ValidationTests
    {
        [Fact]
        public void MongoDestinationNeedsEveryRequiredFieldAndATestedConnection()
        {
            var reports = new List<bool>();
            var mongo = new MongoDBConnectionModelUI(reports.Add);

            mongo.ConnectionString = "mongodb://127.0.0.1:27017";
            mongo.DatabaseName = "";
            Assert.True(reports.Last());

            mongo.DatabaseName = "sales";
            mongo.CollectionName = "orders";
            Assert.False(reports.Last());
            Assert.False(mongo.IsValidInfomation);

            mongo.IsConnected = true;
            Assert.True(mongo.IsValidInfomation);
            mongo.ConnectionString = "mongodb://127.0.0.1:27018";
            Assert.False(mongo.IsValidInfomation);
        }
    }
}
