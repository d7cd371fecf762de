/*
 * Describes a task attachment. TaskFileCacheService builds its cache path and download URL from
 * SystemName and FileType.
 */
using CerebellumRestLib.Models.Enums;

namespace IxleZo.Services.FileServices.Models {
    internal class TaskFileInfoM {
        public int Id { get; set; }

        public string SystemName { get; set; }

        public FileType FileType { get; set; }
    }
}
