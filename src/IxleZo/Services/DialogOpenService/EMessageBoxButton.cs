/*
 * Lists the button sets a message box can offer; IDialogOpenService.Show takes one of them.
 */
namespace IxleZo.Services.DialogOpenService;

/// <summary>
/// Кнопки окна сообщения
/// </summary>
public enum EMessageBoxButton
{
    OK = 0,
    YesNo = 1,
    OKCancel = 2,
    OkAbort = 3,
    YesNoCancel = 4,
    YesNoAbort = 5,
}
