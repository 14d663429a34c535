using System;
using System.Collections.Generic;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The converter of a mapped column: a snippet, and for the SubQuery type the sub-query it
    /// calls with the join columns and condition filters chosen in the converter dialog.
    /// </summary>
    public class ConvertInfo : SimpleConvertInfo
    {
        public ConvertInfo()
        {
        }

        /// <summary>
        /// The condition filter list is copied, its entries are shared.
        /// </summary>
        public ConvertInfo(ConvertInfo src) : base(src)
        {
            Type = src.Type;
            SubQueryId = src.SubQueryId;
            ConditionFilters = src.ConditionFilters != null ? new List<ConditionFilterInfo>(src.ConditionFilters) : null;
            IsVisibileConditionFilter = src.IsVisibileConditionFilter;
            ReferencesType = src.ReferencesType;
            ReferencesColumnIndex = src.ReferencesColumnIndex;
            ReferencesColumnIndex2 = src.ReferencesColumnIndex2;
            UseMongoValue = src.UseMongoValue;
            SelectedCompareValue = src.SelectedCompareValue;
        }

        public ConvertFieldValueTypeEnum Type { get; set; }

        public Guid SubQueryId { get; set; }

        public List<ConditionFilterInfo> ConditionFilters { get; set; }

        public bool IsVisibileConditionFilter { get; set; }

        public ReferencesTypeEnum ReferencesType { get; set; }

        public int ReferencesColumnIndex { get; set; }

        public int ReferencesColumnIndex2 { get; set; }

        /// <summary>
        /// Runs the converter in the pass after the document values are known instead of before.
        /// </summary>
        public bool UseMongoValue { get; set; }

        public int SelectedCompareValue { get; set; }
    }
}
