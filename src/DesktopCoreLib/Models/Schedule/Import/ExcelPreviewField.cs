/*
 * Extends an Excel field with a custom field id and type, which default to 0 and null when the
 * caller omits them and cannot change after construction.
 */
namespace DesktopCoreLib.Models.Schedule.Import
{
  public class ExcelPreviewField : ExcelField
  {
    private int _customFieldId;
    private string _customFieldType;

    public ExcelPreviewField(
      string name,
      ExcelFieldType type,
      int customFieldId = 0,
      string customFieldType = null)
      : base(name, type)
    {
      this._customFieldId = customFieldId;
      this._customFieldType = customFieldType;
    }

    public int CustomFieldId => this._customFieldId;

    public string CustomFieldType => this._customFieldType;
  }
}
