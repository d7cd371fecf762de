/*
 * Holds one toast with its own new Guid, which can still be set at init.
 */
namespace IxleZo.ViewModels;

/// <summary>
/// A single toast notification.
/// </summary>
public sealed class ToastMessage
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public ToastKind Kind { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string? Url { get; init; }

    /// <summary>
    /// A null, empty or whitespace-only Url counts as no link. The Is* flags mirror Kind for view
    /// bindings.
    /// </summary>
    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);
    public bool IsSuccess => Kind == ToastKind.Success;
    public bool IsWarning => Kind == ToastKind.Warning;
    public bool IsError => Kind == ToastKind.Error;
}
