/*
 * Builds the list of related tables for a task's service object. Load finds map layers with a
 * field that references the service object's layer. It adds one RelatedTableDataM to Tables for
 * each readable layer and each such field. Each entry receives LoadTableData as its loader, which
 * pages through that layer's matching objects and turns them into TableItemM rows. OpenCmd opens a
 * single row's object. OpenInTableCmd opens the whole filtered layer and is enabled only once an
 * entry holds rows, so its can-execute state is refreshed after loading.
 */
using ActiveMapLayersRestAPI.Models;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using ActiveMapLayersRestAPI.Services.Abstract;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Models;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using IxleZo.TaskEdit.Models;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.LayersDataServices.Models;
using DynamicData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Input;

namespace IxleZo.TaskEdit.ViewModels
{
    internal class RelatedTablesVM : ViewModelBase
    {
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ILocalizationService _localizationService;
        private readonly IMapSurferLayersProvider _mapSurferLayers;
        private readonly ILayersService _layersService;
        private readonly TaskUnit _taskUnit;

        /// <summary>
        /// Filled only by Load, which appends and never clears, so calling Load twice duplicates
        /// entries.
        /// </summary>
        private ObservableCollection<RelatedTableDataM> _tables;

        private ICommand _openCmd;
        private ICommand _openInTableCmd;

        public RelatedTablesVM(TaskUnit taskUnit, IDialogOpenService dialogOpenService, ILocalizationService localizationService,
            IMapSurferLayersProvider mapSurferLayers, ILayersService layersService)
        {

            _dialogOpenService = dialogOpenService;
            _localizationService = localizationService;
            _mapSurferLayers = mapSurferLayers;
            _layersService = layersService;
            _taskUnit = taskUnit;

            _tables = new ObservableCollection<RelatedTableDataM>();
        }

        public ObservableCollection<RelatedTableDataM> Tables => _tables;

        /// <summary>
        /// Expects a TableItemM parameter; any other argument is ignored.
        /// </summary>
        public ICommand OpenCmd => _openCmd ?? (_openCmd = new MsBox.Avalonia.ViewModels.Commands.RelayCommand(Open));

        public async void Open(object obj)
        {
            if (obj is TableItemM tableItem)
            {
                // The row Id is held as a long but narrowed to int for OpenLayerObject.
                await _dialogOpenService.OpenLayerObject(tableItem.Layer, (int)tableItem.Id);
            }
        }

        /// <summary>
        /// Created lazily once, so Load and LoadTableData can cast this same AsyncCommand instance
        /// and refresh it.
        /// </summary>
        public ICommand OpenInTableCmd => _openInTableCmd ?? (_openInTableCmd = new AsyncCommand(OpenInTable, CanOpenInTable));

        private bool CanOpenInTable(object obj)
        {
            if (obj is RelatedTableDataM relatedTable)
            {
                // Stays disabled until LoadTableData has appended at least one row, so an entry
                // with no matching objects never opens in a table.
                return relatedTable.TableItems.Any();
            }

            return false;
        }

        private async Task OpenInTable(object obj)
        {
            if (obj is RelatedTableDataM relatedTable)
            {
                // Passes the same field and filter value the rows were loaded with, plus the "[id]
                // title" text; the second argument is left null.
                await _dialogOpenService.OpenLayerObjects(relatedTable.Layer.Id, null,
                    new FilterParamM
                    {
                        LayerFieldId = relatedTable.LayerField.Id,
                        FieldNameValue = relatedTable.FilterTitleValue,
                        FieldRefValue = relatedTable.FilterValue
                    });
            }
        }

        public async Task Load()
        {
            // The task layer is needed both for its field list and to fetch the task's own object.
            var taskLayer = await _layersService.GetLayerById(Convert.ToInt32(_taskUnit.ServiceObjectLayerId));

            // The object's features supply the value that each referencing field points to.
            LayerObject taskLayerObject = await _layersService.GetLayerObject(taskLayer.Id, _taskUnit.ServiceObjectId.Value, _taskUnit.Id);

            // Keeps only layers with at least one field referencing the task's layer; the test is
            // repeated per field below because one layer can reference it through several fields.
            var tablesLayers = _mapSurferLayers.GetLayers().Where(w =>
            w.Fields.Any(q => q.RefInfo?.TableId == _taskUnit.ServiceObjectLayerId))
            .ToList();

            foreach (var t in tablesLayers)
            {
                // Layers without read access are skipped, so they never appear in Tables.
                if (!t.Access.Read)
                {
                    continue;
                }

                var filterFields = t.Fields.Where(w => w.RefInfo?.TableId == _taskUnit.ServiceObjectLayerId);

                foreach (LayerField? filterField in filterFields)
                {
                    // Finds the task-layer field this reference points at, so its database name
                    // can be looked up in the task object.
                    var taskFilterValue = taskLayer.Fields.FirstOrDefault(w => w.Id == filterField.RefInfo.FieldId);

                    taskLayerObject.Features.TryGetValue(taskFilterValue.NameDb, out var fieldValue);

                    // If the object has no value under that name, the service object id itself
                    // becomes the filter value, e.g. id 42 gives filter 42 and title "[42]
                    // <ServiceObjectTitle>". The final Action lets the entry refresh
                    // OpenInTableCmd's enabled state itself.
                    var relatedTable = new RelatedTableDataM(
                        t,
                        filterField,
                        fieldValue != null ? Convert.ToInt64(fieldValue) : _taskUnit.ServiceObjectId.Value,
                        $"[{_taskUnit.ServiceObjectId.Value}] {_taskUnit.ServiceObjectTitle}",
                        LoadTableData,
                        new Action(() =>
                        {
                            ((AsyncCommand)OpenInTableCmd).OnCanExecuteChanged();
                        }));

                    _tables.Add(relatedTable);
                }
            }
        }

        /// <summary>
        /// async void because it is handed over as a callback; errors are shown in a message box
        /// instead of propagating, and rows added before a failure stay in the table.
        /// </summary>
        private async void LoadTableData(RelatedTableDataM table)
        {
            try
            {
                LayerItemsRequestParams layerItemsRequest;

                LayerObjects layerObjects;

                int pageNum = 1;

                // Requests pages of 50 until a page comes back shorter, then refreshes
                // OpenInTableCmd. For example, 120 matches take pages 1, 2 and 3 (50, 50, 20),
                // while exactly 100 matches need a third request that returns 0 rows.
                do
                {
                    layerItemsRequest = GetRequestParams(table.Layer, pageNum++, table.LayerField, table.FilterValue);

                    layerObjects = await _layersService.GetLayerObjects(table.Layer.Id, layerItemsRequest);

                    table.TableItems.AddRange(layerObjects.Features.Select(w =>
                    {
                        return ConvertToTableItem(table.Layer, w);
                    }));
                }
                while (layerObjects.Features.Count() == 50);

                ((AsyncCommand)OpenInTableCmd).OnCanExecuteChanged();

            }
            catch (Exception ex)
            {
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"],
                    EMessageBoxButton.OK, EMessageBoxImage.Error, _dialogOpenService.GetActiveWindow());
            }
        }


        /// <summary>
        /// Returns null when the feature lacks the layer's primary key field; otherwise the key
        /// becomes Id and prefixes the title, e.g. key 7 gives "[7] &lt;title&gt;".
        /// </summary>
        private TableItemM? ConvertToTableItem(Layer layer, Dictionary<string, object> features)
        {
            if (!features.ContainsKey(layer.PkField))
            {
                return null;
            }

            var id = Convert.ToInt64(features[layer.PkField]);

            return new TableItemM
            {
                Layer = layer,
                Id = id,
                Title = $"[{id}] {GetTitleDictionary(features, layer)}",
                SubTitle = GetSubTitleDictionary(features, layer)
            };
        }

        /// <summary>
        /// With no TitleFields configured, the key value is the title, so the row reads "[7] 7";
        /// otherwise Format is filled with each configured field's text in order.
        /// </summary>
        private string GetTitleDictionary(Dictionary<string, object> features, Layer layer)
        {
            if (layer.TitleFields == null)
            {
                return features[layer.PkField].ToString();
            }

            return string.Format(
                layer.TitleFields.Format,
                layer.TitleFields.Fields.Select(w => LayerObjectHelper.GetLayerObjectText(features, w, layer)).ToArray());
        }

        /// <summary>
        /// Returns null rather than an empty string when no SubTitleFields are configured or the
        /// formatted text is blank.
        /// </summary>
        private string GetSubTitleDictionary(Dictionary<string, object> features, Layer layer)
        {
            if (layer.SubTitleFields == null)
            {
                return null;
            }

            var subTitle = string.Format(
               layer.SubTitleFields.Format,
               layer.SubTitleFields.Fields.Select(w => LayerObjectHelper.GetLayerObjectText(features, w, layer)).ToArray());

            if (!string.IsNullOrWhiteSpace(subTitle))
            {
                return subTitle;
            }

            return null;
        }

        /// <summary>
        /// Limit must stay equal to the 50 that LoadTableData compares page sizes against, or its
        /// loop stops after the first page. Ordering by primary key ascending keeps the pages in a
        /// fixed order.
        /// </summary>
        private LayerItemsRequestParams GetRequestParams(Layer layer, int pageNum, LayerField filterFiled, Int64 fieldValue) => new LayerItemsRequestParams()
        {
            Limit = 50,
            PageNumber = pageNum,
            CqlFilter = BuildFilter(filterFiled, fieldValue),
            OrderBy = layer.PkField,
            ASC = true
        };

        /// <summary>
        /// Produces a CQL condition on the field's _RealValue_ column and URL-encodes it. For
        /// NameDb "owner" and value 42, the text before encoding is ("_RealValue_owner"='42').
        /// </summary>
        private string? BuildFilter(LayerField filterFiled, Int64 fieldValue)
        {
            string? resultWhereClause = null;

            resultWhereClause += $"(\"_RealValue_{filterFiled.NameDb}\"='{fieldValue}')";

            return HttpUtility.UrlEncode(resultWhereClause);
        }
    }
}
