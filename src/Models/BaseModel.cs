/*
 * Gives models a common base class that derives from BindableBase and adds no members of its own.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Models
{
    public class BaseModel : BindableBase
    {
        public BaseModel()
        {
        }
    }
}
