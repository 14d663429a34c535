/*
 * Represents a bindable tree node with a name, a checked state and child nodes, and reports name
 * and check changes to callbacks passed in the constructor.
 */
using SQLServer2MongoDb.Base;
using System;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Util
{
    public class CustomTreeViewNode : BindableBase
    {
        private string _name;
        private bool _isChecked;
        private Action<CustomTreeViewNode> _onCheckChanged = null;
        private Action<CustomTreeViewNode> _onTextChanged = null;
        /// <summary>
        /// While true, IsChecked still changes and notifies bindings, but the check callback is
        /// skipped.
        /// </summary>
        private bool _preventRaiseCheckChangeEvent = false;

        public string Name
        {
            get { return _name; }
            // Every assignment, even of the same value, raises PropertyChanged and the text
            // callback.
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));

                if (_onTextChanged != null)
                {
                    _onTextChanged(this);
                }
            }
        }

        public List<CustomTreeViewNode> Children { get; } = new List<CustomTreeViewNode>();

        public bool IsChecked
        {
            get { return _isChecked; }
            // Every assignment raises PropertyChanged; the callback runs only when one was given
            // and suppression is off.
            set
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));

                if (_onCheckChanged != null && _preventRaiseCheckChangeEvent == false)
                {
                    _onCheckChanged(this);
                }
            }
        }

        public bool VisibleTextBlock { get; set; } = true;

        public bool VisibleTextBox { get; set; }

        public CustomTreeViewNode()
        {
        }

        public CustomTreeViewNode(Action<CustomTreeViewNode> onCheckChanged)
        {
            _onCheckChanged = onCheckChanged;
        }

        public CustomTreeViewNode(Action<CustomTreeViewNode> onCheckChanged, Action<CustomTreeViewNode> onTextChanged)
        {
            _onCheckChanged = onCheckChanged;
            _onTextChanged = onTextChanged;
        }

        /// <summary>
        /// Unchecks this node only, without calling the check callback; Children are not touched.
        /// The flag is restored afterwards, so later changes reach the callback again.
        /// </summary>
        public void ResetChecked()
        {
            this._preventRaiseCheckChangeEvent = true;
            this.IsChecked = false;
            this._preventRaiseCheckChangeEvent = false;
        }
    }
}
