/*
 * Holds one editable key/value header pair that raises property-change notifications and, when a
 * callback is set, calls it whenever Key or Value is set to a different value. The callback is
 * excluded from JSON serialization.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using System;

namespace SQLServer2MongoDb.Models
{
    public class CustomApiHeaderModel : BindableBase
    {

        private string _value;
        public string Value
        {
            get { return _value; }
            set
            {
                // The callback runs before the field is assigned and before OnPropertyChanged, so
                // it still sees the old value. Setting the same value again skips the callback but
                // still raises the notification.
                if (value != _value && ChangedEvent != null)
                {
                    ChangedEvent();
                }
                _value = value;
                OnPropertyChanged("Value");
            }
        }

        private string _key;
        public string Key
        {
            get { return _key; }
            set
            {
                if (value != _key && ChangedEvent != null)
                {
                    ChangedEvent();
                }
                _key = value;
                OnPropertyChanged("Key");
            }
        }
        [JsonIgnore]
        public Action ChangedEvent { get; set; }

        /// <summary>
        /// The initializer assigns Value and Key before ChangedEvent, so the callback is still null
        /// during those setters and is not called while the object is being built.
        /// </summary>
        public static CustomApiHeaderModel Make(string value, string key, Action changedEvent)
        {
            return new CustomApiHeaderModel { Value = value, Key = key, ChangedEvent = changedEvent };
        }
    }
}
