/*
 * Selects the icon for IDialogOpenService.Show. The explicit values skip numbers, so Stop is 12
 * and Warning is 15.
 */
namespace IxleZo.Services.DialogOpenService;

/// <summary>
/// Иконка окна сообщения
/// </summary>
public enum EMessageBoxImage
{
    None = 0,
    Battery = 1,
    Database = 2,
    Error = 3,
    Folder = 4,
    Forbidden = 5,
    Information = 6,
    Plus = 7,
    Question = 8,
    Stop = 12,
    Warning = 15,
}
