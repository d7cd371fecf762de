/*
 * Holds a field value that points to a row of another table, keeping the numeric reference in
 * _value apart from the display text in Value. ConvertValue fills both from a stored JSON entry,
 * SelectTableItemCmd fills them from a row picked through the dialog service, and ClearValueCmd
 * empties both. Raising the Data change after each edit is what makes ClearValueCmd re-check
 * whether it can run.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.WindowOwner;
using Newtonsoft.Json;
using ReactiveUI;

namespace IxleZo.LayersDataEdit.Models
{
    internal class DataTableLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public DataTableLayerItemAttributesValueM(LayerField layerField, IDialogOpenService dialogOpenService, Layer layer, Action hasChange, IWindowOwner windowOwner) : base(layerField, hasChange)
        {
            _dialogOpenService = dialogOpenService;
            _layer = layer;
            _windowOwner = windowOwner;
        }

        public override string this[string columnName]
        {
            get
            {
                string result = "";

                return result;
            }
        }

        public override string Error => this["Value"];


        /// <summary>
        /// Watched by ClearValueCmd; because _value is set directly, this only updates when
        /// RaisePropertyChanged(nameof(Data)) is called.
        /// </summary>
        protected int? Data => _value;

        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || String.IsNullOrEmpty(value.ToString())) return "";

                LayerDictionaryValue v = JsonConvert.DeserializeObject<LayerDictionaryValue>(value.ToString());
                // For RefValue 12 the reference becomes 12 and the display text "[12] " followed
                // by RefValueName; on failure _value keeps its old number.
                _value = v.RefValue;
                return $"[{v.RefValue}] {v.RefValueName}";
            }
            catch
            {
                return "";
            }
        }

        public override string GetValue()
        {
            // A null _value gives an empty string.
            return _value.ToString();
        }

        private readonly IDialogOpenService _dialogOpenService;
        private readonly Layer _layer;
        private readonly IWindowOwner _windowOwner;
        private int? _value;

        #region Command SelectTableItemCmd

        public bool SelectTableItemCmdEnable => _layer?.Access?.Read == true;

        private ReactiveCommand<Unit, Unit> _selectTableItemCmd;

        public ReactiveCommand<Unit, Unit> SelectTableItemCmd => _selectTableItemCmd ??= ReactiveCommand.CreateFromTask(SelectTableItem);

        /// <summary>
        /// Выбор объекта из связанной таблицы
        /// </summary>
        private async Task SelectTableItem()
        {
            // A null result from the dialog leaves both values untouched.
            var objData = await _dialogOpenService.SelectLayerObjectWindow((int)LayerField.RefInfo.TableId);
            if (objData != null)
            {
                // The id and name columns are found among this layer's own fields by the Ids in
                // RefInfo, then read from the returned row by their NameDb.
                LayerField selectedField = _layer.Fields.FirstOrDefault(w => w.Id == LayerField.RefInfo.FieldId);
                LayerField selectedFieldName = _layer.Fields.FirstOrDefault(w => w.Id == LayerField.RefInfo.FieldName);
                object idVal = null;
                bool res = selectedField != null && objData.TryGetValue(selectedField.NameDb, out idVal);
                // With both id and name found the display reads "[id] name", with only the id it
                // shows the id alone, and otherwise an error message is shown and nothing changes.
                if (selectedField != null && selectedFieldName != null && res && objData.TryGetValue(selectedFieldName.NameDb, out object nameVal))
                    Value = $"[{idVal}] {nameVal}";
                else if (selectedField != null && res)
                    Value = idVal;
                else
                {
                    await _dialogOpenService.Show($"Field '{selectedField?.Title}' is empty", "Error", EMessageBoxButton.OK,
                        EMessageBoxImage.Error, _windowOwner.GetWindow());
                    return;
                }

                _value = Convert.ToInt32(idVal);
                this.RaisePropertyChanged(nameof(Data));
            }
        }

        #endregion

        #region Command ClearValueCmd

        private ReactiveCommand<Unit, Unit> _clearValueCmd;

        public ReactiveCommand<Unit, Unit> ClearValueCmd => _clearValueCmd ?? (_clearValueCmd = ReactiveCommand.Create(ClearValue, this.WhenAny(w => w.Data, _ => CanClearValue())));

        private bool CanClearValue()
        {
            return _value.HasValue;
        }

        private void ClearValue()
        {
            if (!CanClearValue()) return;

            _value = null;
            Value = null;

            this.RaisePropertyChanged(nameof(Data));
        }

        #endregion
    }
}
