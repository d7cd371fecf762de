using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;

namespace IxleZo.Services.ImportExcelService.Models {
    /// <summary>
    /// Импортируемое поручение
    /// </summary>
    class ImportedTask {
        /// <summary>
        /// Сущность районного задания
        /// </summary>
        public TaskUnitPoint TaskUnitPoint { get; set; }

        /// <summary>
        /// Сущность создания задания
        /// </summary>
        public TaskCreate TaskUnitCreate { get; set; } = new();

        /// <summary>
        /// Id созданного задания
        /// </summary>
        public int? TaskId { get; set; }
    }
}
