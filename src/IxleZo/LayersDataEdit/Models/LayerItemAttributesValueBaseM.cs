using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using ActiveMapLayersRestAPI.Models.Rest;
using ReactiveUI;

namespace IxleZo.LayersDataEdit.Models
{
    /// <summary>
    /// One attribute of a layer object in the editor: the field, its shown value and its error.
    /// Each kind converts the server value for display (ConvertValue) and back (GetValue).
    /// </summary>
    internal abstract class LayerItemAttributesValueM : ReactiveObject, IDataErrorInfo, INotifyDataErrorInfo
    {
        private readonly Action _hasChange;
        private object _value;
        private string _loadedText;

        protected LayerItemAttributesValueM(LayerField layerField, Action hasChange)
        {
            LayerField = layerField;
            _hasChange = hasChange;
        }

        public LayerField LayerField { get; }

        public string FieldName => LayerField?.NameDb;

        public string Title => LayerField?.Title;

        public bool IsReadOnly => LayerField?.ForUpsert == false;

        public bool HasChange { get; private set; }

        public object Value
        {
            get => _value;
            set
            {
                this.RaiseAndSetIfChanged(ref _value, value);
                HasChange = Shown(value) != _loadedText;
                _hasChange?.Invoke();
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(Value)));
                this.RaisePropertyChanged(nameof(Error));
            }
        }

        public abstract string this[string columnName] { get; }

        public abstract string Error { get; }

        /// <summary>Server value -> shown value.</summary>
        public virtual object ConvertValue(object value) => value;

        /// <summary>Shown value -> value sent to the server.</summary>
        public virtual object GetValue() => Value?.ToString();

        /// <summary>Sets the value read from the server; the attribute stays unchanged.</summary>
        public void SetServerValue(object value)
        {
            var shown = ConvertValue(value);
            if (!ReferenceEquals(shown, _value))
            {
                _value = shown;
                this.RaisePropertyChanged(nameof(Value));
            }
            _loadedText = Shown(shown);
            HasChange = false;
        }

        /// <summary>The text a value shows as (a list shows its items), to tell a change from a write-back of the loaded value.</summary>
        private static string Shown(object value) => value is IEnumerable items and not string ? string.Join(", ", items.Cast<object>()) : value?.ToString() ?? "";

        public bool HasErrors => !string.IsNullOrEmpty(this[nameof(Value)]);

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
        {
            var error = propertyName == nameof(Value) ? this[nameof(Value)] : null;
            return string.IsNullOrEmpty(error) ? Array.Empty<string>() : new[] { error };
        }
    }
}
