/*
 * Keeps, per property name, the messages from data-annotation validation of that property's
 * current value. Every change notification first reaches bindings through the base class; only a
 * property carrying a ValidationAttribute is then validated. Its error list is stored or cleared,
 * ErrorsChanged is raised for it, and ErrorValueChanged gets the object's overall error state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Validates a changed property against its data annotations ([Required], [Range], ...), keeps
    /// the errors for bindings and reports the object's error state through ErrorValueChanged.
    /// </summary>
    public class ValidateBindableBase : BindableBase, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Kept out of JSON so error state is never saved with the model; it is true while any
        /// property has a stored entry.
        /// </summary>
        [JsonIgnore]
        public bool HasErrors => _errors.Count > 0;

        public IEnumerable GetErrors(string propertyName)
        {
            // A null name, meaning errors for the whole object, gets null because errors are only
            // kept per property.
            if (propertyName != null && _errors.TryGetValue(propertyName, out var errors))
            {
                return errors;
            }
            return null;
        }

        public override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            var property = propertyName == null ? null : GetType().GetProperty(propertyName);
            if (property == null || !property.CanRead || !property.IsDefined(typeof(ValidationAttribute), true))
            {
                return;
            }

            var results = new List<ValidationResult>();
            Validator.TryValidateProperty(property.GetValue(this), new ValidationContext(this) { MemberName = propertyName }, results);
            if (results.Count > 0)
            {
                _errors[propertyName] = results.Select(r => r.ErrorMessage).ToList();
            }
            else
            {
                // Removing the key on success, rather than storing an empty list, keeps HasErrors
                // equal to whether any property is invalid.
                _errors.Remove(propertyName);
            }
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            // Called after every validated change, even when the error state is the same as
            // before.
            ErrorValueChanged(HasErrors);
        }

        /// <summary>
        /// Called after a validated property changed, with whether the object has errors now.
        /// </summary>
        public virtual void ErrorValueChanged(bool isError)
        {
        }
    }
}
