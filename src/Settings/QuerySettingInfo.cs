using SQLServer2MongoDb.ViewModels;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Settings
{
    /// <summary>
    /// Lưu thông tin config mapping cho các query
    /// </summary>
    public class QuerySettingInfo
    {
        /// <summary>
        /// Danh sách query
        /// </summary>
        public List<QueryViewModel> QueryList { get; set; }

        /// <summary>
        /// -1 means no query tab is selected.
        /// </summary>
        public int SelectedQueryTabIndex { get; set; } = -1;
        public string ConfigName { get; set; } = string.Empty;

        public QuerySettingInfo()
        {
            QueryList = new List<QueryViewModel>();
        }
    }

}
