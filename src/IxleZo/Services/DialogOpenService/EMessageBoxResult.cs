/*
 * Lists what IDialogOpenService.Show can return. OK is 0, so a default-initialised result reads as
 * OK.
 */
namespace IxleZo.Services.DialogOpenService;

/// <summary>
/// Результат окна сообщения
/// </summary>
public enum EMessageBoxResult
{
    OK = 0,
    Yes = 1,
    No = 2,
    Abort = 3,
    Cancel = 4,
    None = 5,
}
