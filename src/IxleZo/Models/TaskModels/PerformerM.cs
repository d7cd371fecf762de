using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.ViewModels;

namespace IxleZo.Models.TaskModels;

internal class PerformerM : ViewModelBase
{
    DepUser _depUser;

    public PerformerM(DepUser depUser)
    {
        _depUser = depUser;
    }

    /// <summary>
    /// Gets Id исполнителя
    /// </summary>
    public int Id => _depUser.Id;

    /// <summary>
    /// Gets Id организации исполнителя
    /// </summary>
    public int IdOrg => _depUser.DepartmentId ?? 0;

    /// <summary>
    /// Gets Логин
    /// </summary>
    public string? Login => _depUser.Login;

    /// <summary>
    /// Gets ФИО
    /// </summary>
    public string? FIO => _depUser.Fio;

    /// <summary>
    /// Gets Трекинг
    /// </summary>
    public bool Tracking => _depUser.Tracking;

    /// <summary>
    /// Returns an empty string rather than null, so text rendering never gets null.
    /// </summary>
    public override string ToString() => FIO ?? string.Empty;
}
