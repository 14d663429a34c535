/*
 * Shared base for view models; it adds no members to BindableBase.
 */
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.ViewModels
{
    public class BaseViewModel : BindableBase
    {

    }
}
