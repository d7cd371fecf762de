namespace DesktopCoreLib.Models.Schedule.Import
{
  /// <summary>
  /// An Excel template column: its name and whether it fills a task field, a custom field or the
  /// schedule.
  /// </summary>
  public class ExcelField
  {
    private readonly string _name;
    private readonly ExcelFieldType _type;

    public ExcelField(string name, ExcelFieldType type = ExcelFieldType.Task)
    {
      this._name = name;
      this._type = type;
    }

    public string Name => this._name;

    public ExcelFieldType Type => this._type;
  }
}
