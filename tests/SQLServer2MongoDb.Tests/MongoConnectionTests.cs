using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    public class MongoConnectionTests
    {
        [Fact]
        public void AUserOfTheUrlOrTheUserFieldSignsInAgainstAdminNotTheQueryDatabase()
        {
            var mongo = new MongoDBConnectionModelUI(x => { });
            mongo.ConnectionString = "mongodb://reader:secret@127.0.0.1:27017";
            mongo.DatabaseName = "sales";
            var db = MongoDbHelper.ConnectMongoDb(mongo).db;
            Assert.Equal("sales", db.DatabaseNamespace.DatabaseName);
            Assert.Equal("reader", db.Client.Settings.Credential.Username);
            Assert.Equal("admin", db.Client.Settings.Credential.Source);

            // A database written in the URL is the source, for the user name field too.
            mongo.ConnectionString = "mongodb://127.0.0.1:27017/hr";
            mongo.UserName = "writer";
            mongo.PassWord = "secret";
            Assert.Equal("hr", MongoDbHelper.ConnectMongoDb(mongo).db.Client.Settings.Credential.Source);
        }
    }
}
