using CerebellumRestLib.Models.JSON.Entities;
using System.Threading.Tasks;

namespace IxleZo.Services.ChangeClusterServices;

/// <summary>
/// Сервис с окном обновления кластера
/// </summary>
internal interface IChangeClusterServices
{
    /// <summary>
    /// Установка данного сервиса для пользователя
    /// </summary>
    void SetLoadCluster();
    
    /// <summary>
    /// Перезагрузить данные пользователя
    /// </summary>
    void ReloadUser();
    
    /// <summary>
    /// Может ли быть изменен кластер 
    /// </summary>
    bool CanChangeCluster();

    /// <summary>
    /// Сменить кластер
    /// </summary>
    Task<bool> ChangeCluster();

    /// <summary>
    /// Кластер текущего пользователя
    /// </summary>
    Cluster? Cluster { get; }
}
