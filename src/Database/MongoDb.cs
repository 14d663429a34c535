using MongoDB.Driver;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// An open connection to one MongoDB database.
    /// </summary>
    public class MongoDb
    {
        public IMongoDatabase db { get; private set; }

        public MongoDb(MongoClient client, string databaseName)
        {
            db = client.GetDatabase(databaseName);
        }

        public MongoDbCollection<T> GetCollection<T>(string name)
        {
            return new MongoDbCollection<T>(this, db.GetCollection<T>(name));
        }

        /// <summary>
        /// Releases this connection. The driver pools the sockets per server and settings and
        /// shares them with every other client of the same server, such as a query running at the
        /// same time, so the pool itself is left to the driver rather than disposed here.
        /// </summary>
        public void Close()
        {
            db = null;
        }
    }
}
