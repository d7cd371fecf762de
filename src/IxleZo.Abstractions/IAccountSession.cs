namespace IxleZo.Abstractions;

/// <summary>
/// Shell-owned sign-in. One implementation for the whole app so every module signs into
/// the same account instead of each one running its own login.
///
/// This exposes the signed-in email for display and the state for whatever gates on it.
/// </summary>
public interface IAccountSession
{
    bool IsAuthenticated { get; }
    string? Email { get; }
    event EventHandler? Changed;

    /// <summary>Runs the sign-in.</summary>
    Task SignInAsync(CancellationToken cancellationToken = default);

    Task SignOutAsync();

    /// <summary>Opens the account page.</summary>
    void OpenAccountPage();
}
