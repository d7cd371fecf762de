/*
 * Presents one layer object as a map of field titles to display text and lets the user open that
 * object. After construction, ParceDictionary must run. It builds a title-to-text map from the
 * layer's visible fields, converting dates and dictionary JSON through GetValue. SortLayerObjects
 * then derives LayerObjectFeatures from that map, and EnableEmptyFields decides whether fields
 * with blank values stay in it, rebuilding it on each change. OpenCmd opens the object in its own
 * dialog when the layer allows reading or service objects, and reports errors in a message box.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using CerebellumRestLib.Helpers;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ViewsService;
using IxleZo.ViewModels;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace IxleZo.TaskEdit.ViewModels
{
    internal class ServiceObjectInfoVM : ViewModelBase
    {
        private readonly IServiceProvider _serviceProvider;

        private readonly LayerObject _layerObject;
        private readonly Layer _layer;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ILocalizationService _localizationService;
        private readonly ILayersDictionaryesProvider _layersDictionaryesProvider;
        private readonly IViewsService _viewsService;
        /// <summary>
        /// Primary key of the shown object, read once from its features in the constructor.
        /// </summary>
        private readonly int _id;
        private readonly long _taskId;
        /// <summary>
        /// Optional; passed unchanged to the open dialog together with the task id.
        /// </summary>
        private readonly double[] _extent;

        /// <summary>
        /// Full map filled by ParceDictionary, including fields with null or empty text; the bound
        /// property exposes only the filtered copy below.
        /// </summary>
        private Dictionary<string, string> _layerObjectFeatures;
        /// <summary>
        /// Null until ParceDictionary or the EnableEmptyFields setter has run.
        /// </summary>
        private Dictionary<string, string> _sortedLayerObjectFeatures;

        private bool _enableEmptyFields;

        /// <summary>
        /// Services are resolved here, so a missing registration throws during construction; the
        /// object's features must contain the primary key.
        /// </summary>
        public ServiceObjectInfoVM(IServiceProvider serviceProvider, Layer layer, LayerObject layerObject, long taskId, double[] extent = null)
        {
            _serviceProvider = serviceProvider;
            _layer = layer;
            _layerObject = layerObject;
            _taskId = taskId;
            _extent = extent;

            _dialogOpenService = _serviceProvider.GetRequiredService<IDialogOpenService>();
            _localizationService = _serviceProvider.GetRequiredService<ILocalizationService>();
            _layersDictionaryesProvider = _serviceProvider.GetRequiredService<ILayersDictionaryesProvider>();
            _viewsService = _serviceProvider.GetRequiredService<IViewsService>();

            _id = LayerObjectHelper.GetLayerObjectId(_layerObject.Features, _layer.PkField);
        }

        public Dictionary<string, string> LayerObjectFeatures => _sortedLayerObjectFeatures;

        public string LayerName => _layer.Title;

        /// <summary>
        /// Throws if the object's features lack the primary key field.
        /// </summary>
        public string LayerObjectId => _layerObject.Features[_layer.PkField].ToString();

        /// <summary>
        /// Setting this before ParceDictionary has run fails, because SortLayerObjects iterates the
        /// full map, which is still null.
        /// </summary>
        public bool EnableEmptyFields
        {
            get => _enableEmptyFields;
            set
            {
                _enableEmptyFields = value;

                this.RaiseAndSetIfChanged(ref _enableEmptyFields, value);

                SortLayerObjects();

                // Raised explicitly because SortLayerObjects replaces the dictionary instance
                // behind LayerObjectFeatures.
                this.RaisePropertyChanged(nameof(LayerObjectFeatures));
            }
        }

        private ReactiveCommand<Unit, Unit>? _openCmd;
        /// <summary>
        /// Created once; can-execute follows the layer's Read and ServiceObjects access flags
        /// through WhenAny.
        /// </summary>
        public ReactiveCommand<Unit, Unit> OpenCmd => _openCmd ?? (_openCmd = ReactiveCommand.CreateFromTask(OpenLayerObject
            , this.WhenAny(w => w._layer.Access.Read, w => w._layer.Access.ServiceObjects,
            (_, _) => CanOpenLayerObject())));

        private bool CanOpenLayerObject() => _layer.Access.Read || _layer.Access.ServiceObjects;

        private async Task OpenLayerObject()
        {
            try
            {
                // Repeats the access check in case the command is executed regardless of its
                // can-execute state.
                if (!CanOpenLayerObject())
                {
                    return;
                }

                await _dialogOpenService.OpenLayerObject(_layer, _id, _extent, _taskId);
            }
            catch (Exception ex)
            {
                await _dialogOpenService.Show(ex.Message, _localizationService.Loc("Error"), EMessageBoxButton.OK,
                    EMessageBoxImage.Error, _viewsService.GetCurrentOwner(true));
            }
        }

        /// <summary>
        /// Completes synchronously despite being async; it must run before the values are displayed
        /// or filtered.
        /// </summary>
        public async Task ParceDictionary()
        {
            _layerObjectFeatures = new Dictionary<string, string>();

            // Only fields marked View are listed, in the layer's field order.
            foreach (var feature in _layer.Fields.Where(w => w.View))
            {
                var layerObject = _layerObject.Features.FirstOrDefault(w => w.Key == feature.NameDb);

                var layerObjectName = feature.Title ?? feature.NameDb;

                string value = string.Empty;

                int i = 2;
                var titleTmp = layerObjectName;

                // Duplicate titles get a counter suffix, so a third field titled "Name" becomes
                // "Name 3" once "Name" and "Name 2" exist. A skipped key field is never added, so
                // it takes no name.
                while (_layerObjectFeatures.ContainsKey(layerObjectName))
                {
                    layerObjectName = titleTmp + $" {i}";
                    i++;
                }

                // A default KeyValuePair has a null Key, which marks a field missing from the
                // object; such fields are kept with a null value, so they show only when empty
                // fields are enabled.
                if (layerObject.Key != null)
                {
                    // The primary key field is left out of the list; LayerObjectId exposes it
                    // instead.
                    if (feature.NameDb == _layer.PkField)
                    {
                        continue;
                    }

                    value = GetValue(feature, layerObject);

                    _layerObjectFeatures.Add(layerObjectName, value);
                }
                else
                {
                    _layerObjectFeatures.Add(layerObjectName, null);
                }
            }

            SortLayerObjects();

            this.RaisePropertyChanged(nameof(LayerObjectFeatures));
        }

        /// <summary>
        /// Turns a raw feature value into display text according to the field type; absent or
        /// unparsable values give an empty string.
        /// </summary>
        private string GetValue(LayerField feature, KeyValuePair<string, object> layerObject)
        {
            string value = string.Empty;

            switch (feature.FieldType)
            {
                case LayerFieldType.Date:
                    // The value must parse as a long, which ToLocalTimeFromMS turns into a date;
                    // otherwise the text stays empty.
                    if (long.TryParse(layerObject.Value?.ToString(), out long longDate))
                    {
                        value = longDate.ToLocalTimeFromMS().ToString("dd.MM.yyyy");
                    }
                    break;
                case LayerFieldType.DateTime:
                    if (long.TryParse(layerObject.Value?.ToString(), out long longDateTime))
                    {
                        value = longDateTime.ToLocalTimeFromMS().ToString("dd.MM.yyyy HH:mm");
                    }
                    break;

                // Single-reference types hold a JSON object whose RefValueName is shown; a blank
                // raw value returns an empty string before any parsing.
                case LayerFieldType.dictionary:
                case LayerFieldType.PickList:
                case LayerFieldType.SuggestionTextbox:
                case LayerFieldType.TreeView:
                case LayerFieldType.OuterPickList:
                case LayerFieldType.OuterTreeView:
                case LayerFieldType.Classifier:
                    {
                        if (string.IsNullOrWhiteSpace(layerObject.Value?.ToString()))
                        {
                            return value;
                        }

                        value = JsonConvert.DeserializeObject<LayerDictionaryValue>(layerObject.Value.ToString()).RefValueName;

                        break;
                    }

                // Multi-reference types hold a JSON array, shown as names joined by ", ", so
                // entries "A" and "B" give "A, B"; a value that fails to parse leaves the text
                // empty.
                case LayerFieldType.MultiPickList:
                case LayerFieldType.MultiTreeView:
                case LayerFieldType.TechnicalState:
                case LayerFieldType.OuterMultiPickList:
                case LayerFieldType.ImmovableObject:
                case LayerFieldType.Privacy:

                    try
                    {
                        if (string.IsNullOrWhiteSpace(layerObject.Value?.ToString()))
                        {
                            return value;
                        }

                        var dictionaryValues = JsonConvert.DeserializeObject<IEnumerable<LayerDictionaryValue>>(layerObject.Value.ToString());

                        value = string.Join(", ", dictionaryValues.Select(w => w.RefValueName));


                    }
                    catch (Exception)
                    {

                    }

                    break;

                default:
                    // Every other type shows the raw value's string form, or an empty string for
                    // null.
                    value = layerObject.Value?.ToString() ?? string.Empty;
                    break;
            }

            return value;
        }

        /// <summary>
        /// Filters rather than reorders: with EnableEmptyFields on, every entry is copied;
        /// otherwise null, empty or whitespace values are dropped.
        /// </summary>
        private void SortLayerObjects()
        {
            _sortedLayerObjectFeatures = new Dictionary<string, string>();

            foreach (var item in _layerObjectFeatures)
            {
                if (EnableEmptyFields)
                {
                    _sortedLayerObjectFeatures.Add(item.Key, item.Value);
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(item.Value))
                {
                    _sortedLayerObjectFeatures.Add(item.Key, item.Value);
                    continue;
                }
            }
        }


    }
}
