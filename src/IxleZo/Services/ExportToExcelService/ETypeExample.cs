/*
 * Names the export sample layouts and the kinds of cell value content an export can hold.
 */
namespace IxleZo.Services.ExportToExcelService
{
    public enum ETypeExample
    {
        WithCoordinate,
        WithAddress,
        WithoutCoordinateAndUser,
        Default
    }

    public enum ETypeValueContent
    {
        Varint1,
        Varint2,
        NullValue
    }
}
