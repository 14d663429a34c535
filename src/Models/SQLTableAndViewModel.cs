/*
 * Tree node for a list of tables and views, built through the Make factories and carrying a
 * checkbox state. Setting IsChecked notifies bindings and then calls the OnChecked callback;
 * ResetChecked suppresses the callback so a node can be cleared without triggering it. MakeChild
 * copies a node's naming fields but starts it unchecked with its own callback and an empty
 * Children list.
 */
using System;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    public class SQLTableAndViewModel: BaseModel
    {
        /// <summary>
        /// Cleared only inside ResetChecked; while it is false, setting IsChecked skips OnChecked.
        /// </summary>
        private bool _isRaiseCheckedEvent = true;

        public string Name { get; set; }
        public string NaturalName { get; set; }

        private bool _isChecked;
        public bool IsChecked { get => _isChecked; set { 
            _isChecked = value;
            OnPropertyChanged("IsChecked");
            // The setter compares nothing, so OnChecked runs on every assignment, even when the
            // value is unchanged.
            if (_isRaiseCheckedEvent && OnChecked != null)
            {
                OnChecked(this);
            }
        } }
        public bool IsTable { get; set; }
        public bool VisibleCheckBox { get; set; }
        public List<SQLTableAndViewModel> Children { get; } = new List<SQLTableAndViewModel>();
        public Action<SQLTableAndViewModel> OnChecked { get; set; }

        public void ResetChecked()
        {
            _isRaiseCheckedEvent = false;
            IsChecked = false;
            _isRaiseCheckedEvent = true;
        }

        public static SQLTableAndViewModel MakeRoot(string name)
        {
            // Root nodes hide their checkbox. IsChecked is assigned while OnChecked is still null,
            // so no callback runs.
            return new SQLTableAndViewModel
            {
                IsChecked = false,
                Name = name,
                VisibleCheckBox = false
            };
        }

        /// <summary>
        /// With schema "dbo" and name "Orders", Name is "[dbo].[Orders]"; with schema "x" and name
        /// "'My Sheet$'", it is "[x].[My Sheet]". A blank schema keeps the raw name, sign included,
        /// and NaturalName always keeps it.
        /// </summary>
        public static SQLTableAndViewModel MakeTable(string schema, string name)
        {
            // Excel lists its sheets with a trailing $ (or $' when quoted); such a name drops the
            // sign and the quotes. Other table names keep both, as view names do.
            bool isSheet = name.EndsWith("$") || name.EndsWith("$'");
            return new SQLTableAndViewModel
            {
                IsChecked = false,
                Name = string.IsNullOrEmpty(schema) ? name : $"[{schema}].[{(isSheet ? name.Replace("$", "").Replace("'", "") : name)}]",
                NaturalName = name,
                VisibleCheckBox = true,
                IsTable = true
            };
        }

        /// <summary>
        /// Uses the same naming as MakeTable, but the name is never altered and IsTable is false.
        /// </summary>
        public static SQLTableAndViewModel MakeView(string schema, string name)
        {
            return new SQLTableAndViewModel
            {
                IsChecked = false,
                Name = string.IsNullOrEmpty(schema) ? name : $"[{schema}].[{name}]",
                NaturalName = name,
                VisibleCheckBox = true,
                IsTable = false
            };
        }
        /// <summary>
        /// The initializer assigns IsChecked before OnChecked, so building a child does not call
        /// the callback. Children of the source are not copied.
        /// </summary>
        public static SQLTableAndViewModel MakeChild(SQLTableAndViewModel src, Action<SQLTableAndViewModel> onChecked)
        {
            return new SQLTableAndViewModel
            {
                IsChecked = false,
                Name = src.Name,
                NaturalName = src.NaturalName,
                VisibleCheckBox = src.VisibleCheckBox,
                IsTable = src.IsTable,
                OnChecked = onChecked
            };
        }
    }
}
