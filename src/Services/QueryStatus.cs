namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// Status texts shown for a query.
    /// </summary>
    public static class QueryStatus
    {
        public const string IsWaiting = "Waiting";
    }
}
