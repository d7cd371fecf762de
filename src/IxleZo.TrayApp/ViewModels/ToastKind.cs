namespace IxleZo.ViewModels;

/// <summary>How a toast reads: the view colours it by kind.</summary>
public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}
