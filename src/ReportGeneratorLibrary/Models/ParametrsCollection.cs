/*
 * Builds the editable parameter entries of one report and gives each its starting value.
 * ProcessingParameters picks a ParameterM subtype for each description from its type string, its
 * name and the filters. It links the two dates of a period, then awaits GetValue before adding the
 * entry, so entries keep the report's order. Starting values come from defaults, from the report
 * service for integers whose Lib flag is set, from possible values for lists, or from the filters
 * for object ids and the layer id.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using ReportGeneratorLibrary.Models.Parametrs;
using ReportGeneratorLibrary.Services;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ReportGeneratorLibrary.Models
{
    public class ParametrsCollection
    {
        /// <summary>
        /// Parameter names with special handling: a "list" with the SYS_OBJECT_IDS name takes ids
        /// from the filters, and an "int" with the SYS_LAYER_ID name can take the filter's layer
        /// id.
        /// </summary>
        private const string SYS_OBJECT_IDS = "sys_object_ids";
        private const string SYS_LAYER_ID = "sys_layer_id";

        public ObservableCollection<ParameterM> Parameters { get; } = new ObservableCollection<ParameterM>();

        readonly IReportService _reportService;
        readonly Report _report;
        public ParametrsCollection(Report report, IReportService reportService, ReportFilters reportFilters)
        {
            _report = report;
            _reportService = reportService;
            // Not awaited: ProcessingParameters is async void, so the constructor can return while
            // entries are still being added, one after each awaited GetValue.
            ProcessingParameters(reportFilters);
        }


        private async void ProcessingParameters(ReportFilters reportFilters)
        {
            if (_report.Parameters == null) return;
            Parameters.Clear();
            foreach (var parameter in _report.Parameters)
            {
                ParameterM item;

                switch (parameter.ParameterType)
                {
                    case "text":
                        item = new StringParameterM(parameter);
                        break;
                    case "int":
                        // The layer id subtype is used only when the filters carry a layer id;
                        // otherwise this system parameter falls through to a plain integer.
                        if (parameter.Name == SYS_LAYER_ID)
                        {
                            if (reportFilters.LayerId.HasValue)
                            {
                                item = new LayerIdParameterM(parameter);
                                break;
                            }
                        }
                        item = new IntParameterM(parameter);
                        break;
                    case "num":
                        item = new NumberParameterM(parameter);
                        break;
                    case "date":
                        item = new TimestampParameterM(parameter);

                        // Pairs a period's dates: the latest earlier timestamp marked Period whose
                        // second date is unset takes this item as its end. With "from" (Period)
                        // then "to", "to" becomes the second date of "from", and a later date
                        // finds "from" already paired. The search runs before Add, so an item
                        // never pairs with itself.
                        var lastTimestamp = Parameters.LastOrDefault(w => w is TimestampParameterM ci && ci.Period && ci.SecondDateInPerion == null);
                        if (lastTimestamp != null)
                        {
                            if (item is TimestampParameterM result)
                            {
                                if (lastTimestamp is TimestampParameterM timestampParameterM)
                                {
                                    timestampParameterM.SecondDateInPerion = result;
                                }
                            }
                        }
                        break;
                    case "date_without_time":
                        item = new DateParameterM(parameter);
                        // Same pairing as for timestamps, but searched only among date-only
                        // entries, so a date-only parameter never closes a timestamp period.
                        var lastDate = Parameters.LastOrDefault(w => w is DateParameterM ci && ci.Period && ci.SecondDateInPerion == null);
                        if (lastDate != null)
                        {
                            if (item is DateParameterM result)
                            {
                                if (lastDate is DateParameterM dateParameterM)
                                {
                                    dateParameterM.SecondDateInPerion = result;
                                }
                            }
                        }
                        break;
                    case "boolean":
                        item = new BoolParameterM(parameter);
                        break;
                    case "list":
                        if (parameter.Name == SYS_OBJECT_IDS)
                        {
                            item = new ArrayParameterM(parameter);
                        }
                        else
                        {
                            item = new ListParameterM(parameter);
                        }
                        break;
                    default:
                        item = new StringParameterM(parameter);
                        break;
                }
                await GetValue(item, parameter, reportFilters);
                Parameters.Add(item);
            }
        }

        /// <summary>
        /// Sets the starting value by the entry's runtime subtype; the first matching branch wins,
        /// and every branch except the layer id passes its input through ConvertValue.
        /// </summary>
        private async Task GetValue(ParameterM parameterM, ReportParameter parameter, ReportFilters reportFilters)
        {
            if (parameterM is IntParameterM)
            {
                // For these integers the service is asked for the values of this report's
                // parameter; any failure of that call falls back to the default value.
                if (parameter.Lib)
                {
                    try
                    {
                        var result = await _reportService.GetParametrValues(_report.Id, parameter.Id);
                        parameterM.Value = parameterM.ConvertValue(result);
                    }
                    catch (System.Exception)
                    {
                        parameterM.Value = parameterM.ConvertValue(parameter.DefaultValue);
                    }
                }
                else
                    parameterM.Value = parameterM.ConvertValue(parameter.DefaultValue);
            }
            else if (parameterM is ListParameterM)
            {
                parameterM.Value = parameterM.ConvertValue(parameter.PossibleValues.Values);
            }
            else if (parameterM is DateParameterM)
            {
                parameterM.Value = parameterM.ConvertValue(parameter.DefaultValue);
            }
            else if (parameterM is TimestampParameterM)
            {
                parameterM.Value = parameterM.ConvertValue(parameter.DefaultValue);
            }
            else if (parameterM is ArrayParameterM)
            {
                // Both filter sources may apply; when task filters are present, their ids replace
                // the selected layer objects set just above.
                if (reportFilters.SelectedLayerObjects != null)
                {
                    parameterM.Value = parameterM.ConvertValue(reportFilters.SelectedLayerObjects);
                }

                if (reportFilters.TaskFilters != null)
                {
                    // Keeps tasks whose type is among the report's References, or every task when
                    // References is empty. For example, References {3} with tasks (id 10, type 3)
                    // and (id 11, type 5) gives the ids [10].
                    parameterM.Value = parameterM.ConvertValue(reportFilters.TaskFilters.Where(w => !_report.References.Any() || _report.References.Any(r => r == w.TaskType)).Select(w=> w.TaskId));
                }
            }
            else if (parameterM is LayerIdParameterM)
            {
                parameterM.Value = reportFilters.LayerId;
            }
            else
            {
                parameterM.Value = parameterM.ConvertValue(parameter.DefaultValue);
            }
        }
    }
}
