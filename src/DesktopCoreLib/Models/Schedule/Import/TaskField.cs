/*
 * Describes one importable column by its name and message key, a Filler that writes cell text into
 * an ImportedTask and an async Getter that resolves text to a point; TaskFieldException carries a
 * plain message.
 */
using System;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.Import;

namespace DesktopCoreLib.Models.Schedule.Import
{
    public class TaskField
    {
        public string Name { get; set; }
        public string ExceptionMessageKey { get; set; }
        public Action<ImportedTask, string> Filler { get; set; }
        public Func<string, Task<TaskUnitPoint>> Getter { get; set; }
    }

    public class TaskFieldException : Exception
    {
        public TaskFieldException(string message) : base(message)
        {
        }
    }
}
