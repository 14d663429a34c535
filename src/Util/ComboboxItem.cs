/*
 * Defines items and bindable rows for combo boxes. ComboboxItem and ComboboxItemMT are plain
 * value/text pairs whose ToString returns the label. ComboboxItemList and
 * ConditionComboboxItemList derive from BindableBase. Their selection-related setters raise a
 * property-changed notification and then pass the whole row to the shared OnSelectedItem callback.
 * OperationComboboxItemList only raises notifications and has no callback. ConditionFilterInfo is
 * a plain record with no notifications, holding an Id, left and right condition values and an
 * operator index.
 */
namespace SQLServer2MongoDb.Util
{
    using Base;
    using Base.Enum;
    using SQLServer2MongoDb.Models;
    using System;

    /// <summary>
    /// Item for Combobox.
    /// </summary>
    public class ComboboxItem<T>
    {
        public T Value { get; set; }

        public string Text { get; set; }

        public object ExData { get; set; }

        /// <summary>
        /// Falls back to the value's ToString when text is null or empty, so Make(5, "") yields
        /// Text "5" and Make(5, "Five") yields "Five".
        /// </summary>
        public static ComboboxItem<T> Make(T value, string text)
		{
            return new ComboboxItem<T> { Value = value, Text = string.IsNullOrEmpty(text) ? value.ToString() : text };
        }

        /// <summary>
        /// Returning Text lets a list control that displays items through ToString show the label
        /// rather than the type name.
        /// </summary>
        public override string ToString()
        {
            return this.Text;
        }
    }

    /// <summary>
    /// Item for Combobox. Multi selectedindex
    /// </summary>
    public class ComboboxItemMT<T>
    {
        public T Value { get; set; }

        public string Text { get; set; }

        public object ExData { get; set; }
        public int SelectedIndex { get; set; }

        /// <summary>
        /// Uses the same label fallback as ComboboxItem.Make and stores selectedIndex exactly as
        /// given, without range checks.
        /// </summary>
        public static ComboboxItemMT<T> Make(T value, string text, int selectedIndex)
        {
            return new ComboboxItemMT<T> { Value = value, Text = string.IsNullOrEmpty(text) ? value.ToString() : text, SelectedIndex = selectedIndex };
        }

        public override string ToString()
        {
            return this.Text;
        }
    }
    /// <summary>
    /// Item for Combobox. Multi selectedindex
    /// </summary>
    public class ComboboxItemList<T> : BindableBase
    {
        #region Properties
        private T _selectedItem;

        /// <summary>
        /// Starts at -1 until a value is assigned, either through the setter or the parameterised
        /// constructor.
        /// </summary>
        private int _selectedIndex = -1;

        private string _exData;

        /// <summary>
        /// Selected Item
        /// </summary>
        public T SelectedItem
        {
            get
            {
                return this._selectedItem;
            }

            // Notifies bindings first and then invokes the callback, so any handler reading the
            // row already sees the new value.
            set
            {
                this._selectedItem = value;
                this.OnPropertyChanged("SelectedItem");

                if (this.OnSelectedItem != null)
                {
                    this.OnSelectedItem.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Selected Index
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return this._selectedIndex;
            }

            // Assigning an index, even the same one, always raises the notification and the
            // callback; there is no equality check.
            set
            {
                this._selectedIndex = value;
                this.OnPropertyChanged("SelectedIndex");

                if (this.OnSelectedItem != null)
                {
                    this.OnSelectedItem.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Extra Data
        /// </summary>
        public string ExData
        {
            get
            {
                return this._exData;
            }

            // A change to ExData is reported through the same callback as a selection change, so
            // handlers cannot tell which property triggered them.
            set
            {
                this._exData = value;
                this.OnPropertyChanged("ExData");

                if (this.OnSelectedItem != null)
                {
                    this.OnSelectedItem.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Allow Delete
        /// </summary>
        public bool AllowDelete { get; set; }

        /// <summary>
        /// Identifier
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// On selected Item
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual Action<ComboboxItemList<T>> OnSelectedItem { get; set; }
        #endregion
        #region Constructor...
        public ComboboxItemList()
        {
        }

        /// <summary>
        /// OnSelectedItem is assigned last, so setting SelectedIndex here does not fire the
        /// supplied callback during construction.
        /// </summary>
        public ComboboxItemList(int selectedIndex, bool allowDelete, Action<ComboboxItemList<T>> onSelectedItem = null)
        {
            this.SelectedIndex = selectedIndex;
            this.AllowDelete = allowDelete;
            this.OnSelectedItem = onSelectedItem;
        }
        #endregion
    }
    /// <summary>
    /// Item for Condition Combobox. Multi selectedindex
    /// </summary>
    public class ConditionComboboxItemList<T> : ComboboxItemList<T>
    {
        #region Properties...
        /// <summary>
        /// Both condition values start at -1 until assigned.
        /// </summary>
        private int _conditionLeftSelectedValue = -1;

        private int _conditionRightSelectedValue = -1;

        /// <summary>
        /// Condition Left Selected Index
        /// </summary>
        public int ConditionLeftSelectedValue
        {
            get
            {
                return this._conditionLeftSelectedValue;
            }

            // Reuses the base row's callback and passes this derived instance, so a handler must
            // cast it to reach the condition values.
            set
            {
                this._conditionLeftSelectedValue = value;
                this.OnPropertyChanged("ConditionLeftSelectedValue");

                if (this.OnSelectedItem != null)
                {
                    this.OnSelectedItem.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Condition Right Selected Index
        /// </summary>
        public int ConditionRightSelectedValue
        {
            get
            {
                return this._conditionRightSelectedValue;
            }

            set
            {
                this._conditionRightSelectedValue = value;
                this.OnPropertyChanged("ConditionRightSelectedValue");

                if (this.OnSelectedItem != null)
                {
                    this.OnSelectedItem.Invoke(this);
                }
            }
        }
        #endregion
        #region Constructor...
        /// <summary>
        /// Repeats the base constructor's assignments after base(), in the same order, so the
        /// callback is not fired while constructing.
        /// </summary>
        public ConditionComboboxItemList(int selectedIndex, bool allowDelete, Action<ComboboxItemList<T>> onSelectedItem = null) : base()
        {
            this.SelectedIndex = selectedIndex;
            this.AllowDelete = allowDelete;
            this.OnSelectedItem = onSelectedItem;
        }
        #endregion
    }

    /// <summary>
    /// Only OperationSelectedIndex and EnableOperationSelect notify; changes to Value and Text are
    /// not reported to bindings.
    /// </summary>
    public class OperationComboboxItemList<T> : BindableBase
    {
        #region Properties...
        private int _operationSelectedIndex;

        private bool _enableOperationSelect;

        public T Value { get; set; }

        public string Text { get; set; }

        public int OperationSelectedIndex {
            get
			{
                return this._operationSelectedIndex;
            }

            set
            {
                this._operationSelectedIndex = value;
                this.OnPropertyChanged("OperationSelectedIndex");
            }
        }

        public bool EnableOperationSelect
        {
            get
            {
                return this._enableOperationSelect;
            }

            set
            {
                this._enableOperationSelect = value;
                this.OnPropertyChanged("EnableOperationSelect");
            }
        }
        #endregion
        #region Constructor...
        /// <summary>
        /// EnableOperationSelect goes through its setter, so a notification is raised even at
        /// construction; it defaults to false.
        /// </summary>
        public OperationComboboxItemList(string text, T value, bool enableOperationSelect = false)
        {
            this.Text = text;
            this.Value = value;
            this.EnableOperationSelect = enableOperationSelect;
        }
        #endregion
    }

    /// <summary>
    /// Field names match ConditionComboboxItemList's Id and condition values, plus an operator
    /// index, but nothing shown here copies between them.
    /// </summary>
    public class ConditionFilterInfo
    {
        public Guid Id { get; set; }

        public int ConditionLeftSelectedValue { get; set; }

        public int ConditionRightSelectedValue { get; set; }

        public int ConditionOperatorSelectedIndex { get; set; }
    }
}
