using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using CerebellumRestLib.Queries.Providers.Abstract;
using DesktopCoreLib.Services.LayersDataServices.Models;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using Newtonsoft.Json;
using ReactiveUI;

namespace IxleZo.LayersDataEdit.Models
{
    /// <summary>
    /// A layer object in the editor: one attribute model per editable field of the layer, filled
    /// from the server object (or empty for a new one), and the feature built back from them.
    /// </summary>
    internal class LayerObjectM : ReactiveObject
    {
        private readonly Layer _layer;
        private readonly ILayersDictionaryesProvider _layersDictionaryesProvider;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly IWindowOwner _windowOwner;
        private readonly ChildFilterM _childFilter;
        private bool _hasChange;

        public LayerObjectM(Layer layer, LayerObject layerObject, ILayersDictionaryesProvider layersDictionaryesProvider,
            ICurrentUserProvider currentUserProvider, IDialogOpenService dialogOpenService, IMapSurferLayersProvider mapSurferLayers,
            IWindowOwner windowOwner, ChildFilterM childFilter = null)
        {
            _layer = layer;
            LayerObject = layerObject ?? new LayerObject();
            _layersDictionaryesProvider = layersDictionaryesProvider;
            _dialogOpenService = dialogOpenService;
            _windowOwner = windowOwner;
            _childFilter = childFilter;
        }

        public LayerObject LayerObject { get; }

        public ObservableCollection<LayerItemAttributesValueM> AttributeValues { get; private set; }

        public bool HasChange
        {
            get => _hasChange;
            private set => this.RaiseAndSetIfChanged(ref _hasChange, value);
        }

        public async Task FillAttributes()
        {
            var values = new ObservableCollection<LayerItemAttributesValueM>();
            foreach (var field in _layer.Fields.Where(w => w.View && w.NameDb != _layer.PkField))
            {
                var attribute = await CreateAttribute(field);
                LayerObject.Features.TryGetValue(field.NameDb, out object value);
                attribute.SetServerValue(value);
                // A new object of a child table starts with the reference to its parent.
                if (_childFilter != null && value == null && field.Id == _childFilter.LayerRefFieldId && _childFilter.RefValue != null)
                    attribute.Value = attribute.ConvertValue(_childFilter.RefValue);
                values.Add(attribute);
            }
            AttributeValues = values;
            this.RaisePropertyChanged(nameof(AttributeValues));
        }

        private async Task<LayerItemAttributesValueM> CreateAttribute(LayerField field)
        {
            // Flipped on every edit (the editor writes loaded values back on opening), so Save's test runs again after each one.
            Action changed = () => HasChange = !HasChange;
            switch (field.FieldType)
            {
                case LayerFieldType.Int:
                case LayerFieldType.Integer:
                case LayerFieldType.Serial:
                    return new IntLayerItemAttributesValueM(field, changed);
                case LayerFieldType.BigInteger:
                    return new LongLayerItemAttributesValueM(field, changed);
                case LayerFieldType.Double:
                case LayerFieldType.Real:
                case LayerFieldType.Number:
                    return new NumItemAttributesValueM(field, changed);
                case LayerFieldType.Bool:
                case LayerFieldType.Boolean:
                    return new BooleanTimeLayerItemAttributesValueM(field, changed);
                case LayerFieldType.Date:
                case LayerFieldType.date:
                    return new DateLayerItemAttributesValueM(field, changed);
                case LayerFieldType.DateTime:
                case LayerFieldType.datetime:
                    return new DateTimeLayerItemAttributesValueM(field, changed);
                case LayerFieldType.LIST:
                case LayerFieldType.dictionary:
                case LayerFieldType.extendeddictionary:
                    return new ComboBoxLayerItemAttributesValueM(field, await GetItems(field), changed);
                case LayerFieldType.REFERENCE:
                case LayerFieldType.REFERENCE_READ:
                case LayerFieldType.REFERENCE_LIST:
                case LayerFieldType.REFERENCE_LIST_ICON:
                    return new ReferenceLayerItemAttributesValueM(field, await GetItems(field), changed);
                case LayerFieldType.REFERENCES:
                case LayerFieldType.REFERENCE_S_ICON:
                case LayerFieldType.REFERENCE_S_READ:
                case LayerFieldType.REFERENCE_S_LIST:
                case LayerFieldType.REFERENCE_S_LIST_ICON:
                    return new MultiComboBoxLayerItemAttributesValueM(field, await GetItems(field), changed);
                case LayerFieldType.REFERENCE_LINK:
                case LayerFieldType.REFERENCE_LINK_REV:
                case LayerFieldType.REFERENCE_S_LINK:
                case LayerFieldType.REFERENCE_S_LINK_REV:
                case LayerFieldType.parenttable:
                case LayerFieldType.objectslist:
                    return new DataTableLayerItemAttributesValueM(field, _dialogOpenService, _layer, changed, _windowOwner);
                default:
                    return new StringLayerItemAttributesValueM(field, changed);
            }
        }

        private async Task<IEnumerable<ListItemValueM>> GetItems(LayerField field)
        {
            var values = await _layersDictionaryesProvider.GetDictionaryValues(_layer.Id, field.NameDb);
            return values?.Select(w => new ListItemValueM { Id = w.RefValue, Title = w.RefValueName }) ?? Enumerable.Empty<ListItemValueM>();
        }

        /// <summary>
        /// The object's key (the task dialog names the object by it) and the values of its editable
        /// attributes, by field name.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> GetFieldValue()
        {
            var key = LayerObject.Features.TryGetValue(_layer.PkField, out object id)
                ? new[] { new KeyValuePair<string, object>(_layer.PkField, id) }
                : Array.Empty<KeyValuePair<string, object>>();
            return key.Concat((AttributeValues ?? Enumerable.Empty<LayerItemAttributesValueM>())
                .Where(w => !w.IsReadOnly)
                .Select(w => new KeyValuePair<string, object>(w.FieldName, w.GetValue())));
        }

        /// <summary>
        /// The feature for the server. isNew: every attribute and the stored geometry; otherwise
        /// only the changed attributes.
        /// </summary>
        public Feature GetFeature(bool isNew)
        {
            var feature = new Feature();
            foreach (var attribute in (AttributeValues ?? Enumerable.Empty<LayerItemAttributesValueM>()).Where(w => !w.IsReadOnly && (isNew || w.HasChange)))
                feature.Attributes.Add(new AttributeValue { Name = attribute.FieldName, Value = attribute.GetValue() });

            if (LayerObject.Features.TryGetValue("geom", out object geom) && geom != null)
                feature.Geometry = MapHelper.GetFeatureGeom(geom is string text ? text : JsonConvert.SerializeObject(geom));
            return feature;
        }
    }
}
