/*
 * Edits a custom field whose value is a set of links to records of one data table, each with an
 * optional number. SetInitValue parses the stored JSON into a list of originals and an editable
 * Values list of clones. Records are added by the select dialogs or by the search view model's
 * event and removed by DetachCmd; each change reports HasChange through the change callback and
 * refreshes SelectCmd. HasChange compares both lists by object id and parsed number, and
 * CustomEntry serializes Values back to the same JSON shape. DataTableCustomFieldValue holds one
 * link and validates its number.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using IxleZo.Controls.LayerObjectSearch.Models;
using IxleZo.Controls.LayerObjectSearch.ViewModels;
using IxleZo.Services.DialogOpenService;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.TaskModels;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;

namespace IxleZo.Models.TaskModels.CustomFields;

internal class DataTableCustomFieldValueM : CustomFieldValueM
{
    /// <summary>
    /// Without a search view model, no search events are handled. With one, the view model is
    /// pointed at this table and its selection event is routed to the handler below.
    /// </summary>
    public DataTableCustomFieldValueM(CustomFieldM customField, 
                                      IDialogOpenService dialogOpenService,
                                      Layer dataTable,
                                      LayerObjectSearchVM searchLayersObjectsVM) : base(customField)
    {
        _dialogOpenService = dialogOpenService;
        _dataTable = dataTable;
        if (searchLayersObjectsVM != null)
        {
            _searchLayersObjectsVM = searchLayersObjectsVM;
            _searchLayersObjectsVM.SetSelectLayer(_dataTable);
            _searchLayersObjectsVM.SelectedLayerObjectSearch += SearchLayersObjectsVM_SelectedLayerObjectSearch;
        }

        Values = new ObservableCollection<DataTableCustomFieldValue>();
        _initValues = new List<DataTableCustomFieldValue>();
    }
    private readonly IDialogOpenService _dialogOpenService;
    private readonly Layer _dataTable;

    private readonly LayerObjectSearchVM _searchLayersObjectsVM;

    /// <summary>
    /// Filled only by SetInitValue and never edited afterwards, so it stays the baseline for
    /// HasChange.
    /// </summary>
    private readonly List<DataTableCustomFieldValue> _initValues;

    public override string this[string columnName]
    {
        // There is no field-level check here; each linked item validates its own number.
        get => string.Empty;
    }

    public override string Error
    {
        get => this["Value"];
    }

    public LayerObjectSearchVM SearchLayersObjectsVM => _searchLayersObjectsVM;

    #region Value

    public ObservableCollection<DataTableCustomFieldValue> Values { get; }

    /// <summary>
    /// Add controls show for a multiselect field at any count, and for other fields only while
    /// nothing is linked. A null Multiselect counts as single here.
    /// </summary>
    public bool ShowAddControls
    {
        get
        {
            if (_dataTable == null)
                return false;

            if (CustomField.Multiselect == true)
                return true;

            return !Values.Any();
        }
    }
    #endregion

    public override bool HasChange
    {
        get
        {
            // Different counts always mean a change. With equal counts, every current item must
            // match some original by id and parsed number. For example, an original number 2.5 and
            // current text "2,5" match because both parse to 2.5.
            if (_initValues.Count != Values.Count)
                return true;
            
            if(_initValues.Count == Values.Count && 
               Values.All(w => _initValues.Any(i => i.ObjectId == w.ObjectId && i.GetNumValue() == w.GetNumValue())))
                return false;

            return true;
        }
    }

    public override async Task SetInitValue(object initValue, TaskM taskM)
    {
        // Null or blank input leaves both lists empty, but Values is still raised.
        if(!string.IsNullOrWhiteSpace(initValue?.ToString()))
        {
            var data = JsonConvert.DeserializeObject<DataTemplateCustomFieldResult>(initValue.ToString());
            foreach (var sValue in data.Values)
            {
                var v = new DataTableCustomFieldValue(sValue.ObjectId, sValue.Title);
                // Kept as the text its number box shows, so the box writing it back is no change.
                v.NumObj = sValue.Num?.ToString();
                _initValues.Add(v);
                // Values holds clones, so number edits leave the originals untouched. Only the
                // clones get the handler that reports HasChange when a number is edited.
                var i = v.Clone() as DataTableCustomFieldValue;
                i.PropertyChanged += Item_PropertyChanged;
                Values.Add(i);
            }
        }

        // Values is a get-only collection, so this raise is what makes OpenInTableCmd's WhenAny
        // check CanOpenInTable again.
        this.RaisePropertyChanged(nameof(Values));
    }

    public override KeyValuePair<string, CustomFieldValue> CustomEntry
    {
        get => GetValue();
    }

    #region Commands

    #region SelectCmd

    private AsyncCommand _selectCmd;

    public AsyncCommand SelectCmd
    {
        get
        {
            // Created on first read. OnCanExecuteChanged is called after each add or remove, so
            // CanSelect can be asked again.
            return _selectCmd ??= new AsyncCommand(Select, CanSelect);
        }
    }

    /// <summary>
    /// There is no selection without a table. A null Multiselect allows selection at any count,
    /// true always allows it, and false allows it only while the count is not 1.
    /// </summary>
    bool CanSelect(object obj)
    { 
        if (_dataTable == null)
            return false;

        if (!CustomField.Multiselect.HasValue)
            return true;

        return CustomField.Multiselect.Value || Values.Count != 1;
    }

    private async Task Select(object obj)
    {
        if (!CanSelect(obj))
            return;
        
        // Both dialogs need the table id, so nothing is opened without it.
        if (!CustomField.TableId.HasValue)
            return;

        if (CustomField.Multiselect == true)
        {
            var selectedObjects = await _dialogOpenService.SelectLayerObjectsWindow(CustomField.TableId.Value);
            if (selectedObjects != null)
            {
                foreach (var selectedObject in selectedObjects)
                {
                    // The id is read from the layer's primary-key field and converted to int.
                    // Records that are already linked are skipped, so picking the same record
                    // twice adds it only once.
                    var objectid = Convert.ToInt32(selectedObject.Value[_dataTable.PkField]);
                    if (Values.Any(w => w.ObjectId == objectid))
                        continue;
                    
                    Values.Add(new DataTableCustomFieldValue(objectid, GetTitleDictionary(selectedObject.Value, _dataTable)));
                }

                // HasChange and ShowAddControls are computed and have no setter, so they are
                // raised by hand after the collection changes.
                this.RaisePropertyChanged(nameof(HasChange));
                this.RaisePropertyChanged(nameof(ShowAddControls));
            }
        }
        else
        {
            // Single mode picks one record. If that record is already linked, the method returns
            // before the callback and the command refresh below.
            var selectedObject = await _dialogOpenService.SelectLayerObjectWindow(CustomField.TableId.Value);
            if (selectedObject != null)
            {
                var objectid = Convert.ToInt32(selectedObject[_dataTable.PkField]);
                if(Values.Any(w => w.ObjectId == objectid))
                    return;

                Values.Add(new DataTableCustomFieldValue(objectid, GetTitleDictionary(selectedObject, _dataTable)));

                this.RaisePropertyChanged(nameof(HasChange));
                this.RaisePropertyChanged(nameof(ShowAddControls));
            }
        }

        // This also runs when the multiselect dialog returns null, which reports the unchanged
        // state.
        ChangeNotification?.Invoke(HasChange);
        SelectCmd.OnCanExecuteChanged();
    }

    #endregion

    #region OpenCmd

    private ReactiveCommand<DataTableCustomFieldValue, Unit> _openCmd;

    public ReactiveCommand<DataTableCustomFieldValue, Unit> OpenCmd
    {
        get
        {
            return _openCmd ??= ReactiveCommand.CreateFromTask<DataTableCustomFieldValue>(Open);
        }
    }

    bool CanOpen()
    {
        if (_dataTable == null)
            return false;

        return true;
    }

    private async Task Open(DataTableCustomFieldValue data)
    {
        if (!CanOpen())
            return;

        // Opens the linked record from this field's table through the dialog service.
        await _dialogOpenService.OpenLayerObject(_dataTable, data.ObjectId);
    }

    #endregion

    #region DetachCmd

    private ReactiveCommand<DataTableCustomFieldValue, Unit> _detachCmd;

    public ReactiveCommand<DataTableCustomFieldValue, Unit> DetachCmd
    {
        get
        {
            return _detachCmd ??= ReactiveCommand.Create<DataTableCustomFieldValue>(Detach);
        }
    }

    bool CanDetach()
    {
        return true;
    }

    /// <summary>
    /// Removing the only record of a single-select field makes CanSelect true again, which is why
    /// SelectCmd is refreshed here.
    /// </summary>
    private void Detach(DataTableCustomFieldValue obj)
    {
        if (!CanDetach())
            return;

        Values.Remove(obj);

        this.RaisePropertyChanged(nameof(HasChange));
        this.RaisePropertyChanged(nameof(ShowAddControls));

        ChangeNotification?.Invoke(HasChange);
        SelectCmd.OnCanExecuteChanged();
    }

    #endregion

    #region OpenInTableCmd

    private ReactiveCommand<Unit, Unit> _openInTableCmd;

    public ReactiveCommand<Unit, Unit> OpenInTableCmd
    {
        get
        {
            // Can-execute follows WhenAny on Values and HasChange. Each add and remove raises
            // HasChange, which is what makes this condition re-evaluate.
            return _openInTableCmd ??= ReactiveCommand.CreateFromTask(OpenInTable,
                this.WhenAny(w => w.Values,
                            w => w.HasChange,
                            (_, _) => CanOpenInTable()));
        }
    }

    bool CanOpenInTable()
    {
        return _dataTable != null && Values.Any();
    }

    private async Task OpenInTable()
    {
        if (!CanOpenInTable())
            return;

        // All linked ids are opened together in one table view.
        await _dialogOpenService.OpenLayerObjects(_dataTable.Id, Values.Select(w => w.ObjectId));
    }

    #endregion

    #endregion

    #region Events

    /// <summary>
    /// Only results from this field's own data table are linked. Duplicates are ignored, and when
    /// no title is given the label is used. The change callback is invoked after a record is linked.
    /// </summary>
    private void SearchLayersObjectsVM_SelectedLayerObjectSearch(object? sender, LayerObjectSearchM e)
    {
        if (_dataTable != null)
        {
            if (_dataTable.Id == e.LayerId)
            {
                if(Values.Any(w => w.ObjectId == e.Id))
                    return;

                Values.Add(new DataTableCustomFieldValue(e.Id, e.Title ?? e.Label));

                this.RaisePropertyChanged(nameof(HasChange));
                this.RaisePropertyChanged(nameof(ShowAddControls));

                ChangeNotification?.Invoke(HasChange);
                SelectCmd.OnCanExecuteChanged();
            }
        }
    }

    #endregion

    /// <summary>
    /// Without title settings, the title is the primary-key value as text. Otherwise
    /// TitleFields.Format is filled with each listed field's text in order; for example, format
    /// "{0} {1}" with fields A and B gives the two texts separated by a space.
    /// </summary>
    private string GetTitleDictionary(Dictionary<string, object> features, Layer layer)
    {
        return layer.TitleFields == null
                   ? features[layer.PkField].ToString() 
                   : string.Format(layer.TitleFields.Format,
                                   layer.TitleFields.Fields
                                        .Select(w => (object)LayerObjectHelper.GetLayerObjectText(features, w, layer))
                                        .ToArray());
    }

    /// <summary>
    /// An empty selection gives a null value under the field's name. Otherwise the table id and
    /// each link's id, title and parsed number (null when blank or not a number) are serialized as
    /// the JSON shape that SetInitValue reads.
    /// </summary>
    private KeyValuePair<string, CustomFieldValue> GetValue()
    {
        if (!Values.Any())
            return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit, 
                                                              new CustomFieldValue(CustomField.Id, null));
        
        var valuesCustom = Values.Select(w => new DataTemplateCustomFieldValue
                                              {
                                                                                ObjectId = w.ObjectId,
                                                                                Title = w.Title,
                                                                                Num = w.GetNumValue()
                                              });

        var customValue = new DataTemplateCustomFieldResult{ TableId = CustomField.TableId, Values = valuesCustom };
        return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit, 
                                                          new CustomFieldValue(CustomField.Id, 
                                                                               JsonConvert.SerializeObject(customValue)));
    }

    /// <summary>
    /// Only number edits are reported, since the id and title are fixed at construction.
    /// </summary>
    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DataTableCustomFieldValue.NumObj))
            return;
        
        ChangeNotification?.Invoke(HasChange);
    }
}

/// <summary>
/// One linked record: a fixed id and title plus a number stored as any object, usually the text the
/// user typed, and parsed only when needed.
/// </summary>
public class DataTableCustomFieldValue : ViewModelBase, ICloneable, System.ComponentModel.IDataErrorInfo
{
    public DataTableCustomFieldValue(int objectId, string title)
    {
        _objectId = objectId;
        _title = title;
    }

    private readonly int _objectId;
    private readonly string _title;
    private object _numObj;

    /// <summary>
    /// A blank number gives null, meaning no error. Text that still does not parse after separator
    /// normalization gives "Error". Other column names give an empty string.
    /// </summary>
    public string this [string columnName]
    {
        get
        {
            var error = "";
            if (columnName == "NumObj")
            {
                var value = NumObj != null ? NumObj.ToString() : "";
                if (string.IsNullOrWhiteSpace(value)) return null;
                
                try
                {
                    if (!double.TryParse(StrToDouble(value), out _))
                        error += "Error";
                }
                catch (Exception)
                {
                    error += "Error";
                }
            }
            return error;
        }
    }

    public string Error
    {
        get => this["NumObj"];
    }

    public int ObjectId
    {
        get => _objectId;
    }

    public string Title
    {
        get => _title;
    }

    public object NumObj
    {
        get => _numObj; 
        set => this.OnPropertyChanged(ref _numObj, value, () => NumObj);
    }

    /// <summary>
    /// Copies the NumObj reference rather than a parsed number, so the clone starts out equal under
    /// GetNumValue.
    /// </summary>
    public object Clone()
    {
        return new DataTableCustomFieldValue(ObjectId, Title){ NumObj = NumObj };
    }

    /// <summary>
    /// For example, "3,75" and "3.75" both give 3.75. Blank or unparsable text gives null, so the
    /// two compare equal in HasChange.
    /// </summary>
    public double? GetNumValue()
    {
        var value = NumObj != null ? NumObj.ToString() : "";
        if (string.IsNullOrWhiteSpace(value)) 
            return null;
        
        if(double.TryParse(StrToDouble(value), out var d))
            return d; 
        
        return null;
    }

    /// <summary>
    /// Turns every comma and every dot into the current culture's decimal separator, so either one
    /// is accepted. Text that contains both, such as "1.234,5", ends up with two separators and
    /// fails to parse.
    /// </summary>
    private string StrToDouble(string value)
    {
        var newValue = value;
        if (string.IsNullOrEmpty(value)) 
            return value;
        
        newValue = newValue.Replace(",", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        newValue = newValue.Replace(".", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        return newValue;
    }
}
