/*
 * Outcome of a save: insert, update, their errors, general error, or none.
 */
using Newtonsoft.Json.Linq;

namespace SQLServer2MongoDb.Services {
    public enum SaveStatusEnum
    {
        Insert,
        Update,
        InsertError,
        UpdateError,
        Error,
        None
    }
}
