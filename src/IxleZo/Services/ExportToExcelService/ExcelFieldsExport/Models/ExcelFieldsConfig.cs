using System.Collections.Generic;
using IxleZo.ViewModels;

namespace IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models;

/// <summary>
/// One saved column selection. Each Can* flag turns on one standard task column in the export, and
/// an entry with IsSystem set holds the choice from the last export rather than a user-named
/// selection. ReactiveObject is a data contract, so the saved file names the properties to keep (all of them).
/// </summary>
[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptOut)]
internal class ExcelFieldsConfig : ViewModelBase
{
    private string _name;

    public string Name
    {
        get => _name;
        set => this.OnPropertyChanged(ref _name, value, () => Name);
    }

    /// <summary>
    /// Системная, т.е. запоминается какие столбцы были отмечены
    /// при последнем экспорте и то, как они отмечались.
    /// </summary>
    public bool IsSystem { get; set; }

    /// <summary>
    /// Заголовок задания
    /// </summary>
    public bool CanTitle { get; set; }

    /// <summary>
    /// Вид работы
    /// </summary>
    public bool CanWorkType { get; set; }

    /// <summary>
    /// Идентификатор задания
    /// </summary>
    public bool CanId { get; set; }

    /// <summary>
    /// Приоритет задания
    /// </summary>
    public bool CanPriority { get; set; }

    /// <summary>
    /// Дата создания задания
    /// </summary>
    public bool CanCreateDate { get; set; }

    /// <summary>
    /// Дата исполнения задания
    /// </summary>
    public bool CanUpdateDate { get; set; }

    /// <summary>
    /// Срок выполнения задания
    /// </summary>
    public bool CanDeadline { get; set; }

    /// <summary>
    /// Описание задания
    /// </summary>
    public bool CanText { get; set; }

    /// <summary>
    /// Адрес задания
    /// </summary>
    public bool CanStadium { get; set; }

    /// <summary>
    /// Этап задания
    /// </summary>
    public bool CanStage { get; set; }

    /// <summary>
    /// Организация создателя
    /// </summary>
    public bool CanCreaterOrg { get; set; }

    /// <summary>
    /// Назначено в организацию
    /// </summary>
    public bool CanAssignedOrg { get; set; }

    /// <summary>
    /// Назначено пользователю
    /// </summary>
    public bool CanPerformer { get; set; }

    /// <summary>
    /// Создатель
    /// </summary>
    public bool CanCreater { get; set; }

    /// <summary>
    /// Координаты с отметки передачи задания в работу
    /// </summary>
    public bool CanCoordinates { get; set; }

    /// <summary>
    /// Количество присоединенных фотографий
    /// </summary>
    public bool CanPhotoCount { get; set; }

    /// <summary>
    /// Id присоединенного объекта сервиса
    /// </summary>
    public bool CanServiceObjectLayerId { get; set; }

    /// <summary>
    /// Тип присоединенного объекта сервиса (слой)
    /// </summary>
    public bool CanServiceObjectLayerName { get; set; }

    /// <summary>
    /// Присоединенный объект сервиса
    /// </summary>
    public bool CanServiceObject { get; set; }

    /// <summary>
    /// Имя присоединенного объекта сервиса (значение поля, содержащего информацию о нём)
    /// </summary>
    public bool CanServiceObjectName { get; set; }

    /// <summary>
    /// Родительское задание
    /// </summary>
    public bool CanParentTask { get; set; }

    /// <summary>
    /// Договор
    /// </summary>
    public bool CanContract { get; set; }

    /// <summary>
    /// Выводить только непустые поля
    /// </summary>
    public bool ExportNonEmptyFields { get; set; }

    /// <summary>
    /// Ids of the custom fields chosen for export; null may come from stored data, so readers must
    /// allow for it.
    /// </summary>
    public IEnumerable<int>? CustomFields { get; set; }
}
