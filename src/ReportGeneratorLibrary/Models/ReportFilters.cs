/*
 * Criteria for which reports to request. Each constructor sets a ReportType plus only its own
 * fields: no arguments gives ReportLibrary, a layer id with selected objects gives ObjectLibrary,
 * and task filters give TaskLibrary.
 */
using ActiveMapLayersRestAPI.Services.Abstract;
using System.Collections.Generic;

namespace ReportGeneratorLibrary.Models
{
    public class ReportFilters
    {
        public ReportFilters ()
        {
            ReportType = ReportType.ReportLibrary;
        }

        public ReportFilters (int? layerId, int[] selectedLayerObjects)
        {
            LayerId = layerId;
            SelectedLayerObjects = selectedLayerObjects;

            ReportType = ReportType.ObjectLibrary;
        }



        public ReportFilters (IEnumerable<TaskFilter> taskFilters)
        {
            TaskFilters = taskFilters;

            ReportType = ReportType.TaskLibrary;
        }

        /// <summary>
        /// Private setters keep a filter fixed after construction. Fields the chosen constructor
        /// does not set stay null.
        /// </summary>
        public int? LayerId { get; private set; }
        public int[] SelectedLayerObjects { get; private set; }
        public IEnumerable<TaskFilter> TaskFilters { get; private set; }
        public ReportType ReportType { get; private set; }
    }

    public class TaskFilter
    {
        public TaskFilter (int taskType, int taskId)
        {
            TaskType = taskType;
            TaskId = taskId;
        }

        public int TaskType { get; private set; }
        public int TaskId { get; private set; }
    }
}
