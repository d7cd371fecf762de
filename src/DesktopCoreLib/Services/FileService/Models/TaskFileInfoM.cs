/*
 * Describes one task file for the cache: SystemName yields both the local and the server path, and
 * FileType picks the server folder.
 */
using CerebellumRestLib.Models.Enums;

namespace DesktopCoreLib.Services.FileService.Models
{
    public class TaskFileInfoM
    {
        public int Id { get; set; }
        public string SystemName { get; set; }
        public FileType FileType { get; set; }
    }
}
