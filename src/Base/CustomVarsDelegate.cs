/*
 * Callback signature that receives a string-keyed dictionary of dynamic values.
 */
using System.Collections.Generic;

namespace SQLServer2MongoDb.Base {
    public delegate void CustomVarsDelegate(Dictionary<string, dynamic> vars);
}
