/*
 * Holds one settable delegate that is called with a TaskEdit, a flag and a string.
 */
using System;
using CerebellumRestLib.Models.JSON.Entities.V2;

namespace DesktopCoreLib.Models.Schedule.Import
{
  public class ExcelTaskUpdateField
  {
    public Action<TaskEdit, bool, string> Filler { get; set; }
  }
}
