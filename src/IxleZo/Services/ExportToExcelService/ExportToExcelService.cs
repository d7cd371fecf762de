using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using ClosedXML.Excel;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Models.TaskModels;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.ViewModels;
using IxleZo.Services.ExportToExcelService.Fabric;
using Microsoft.Extensions.Logging;

namespace IxleZo.Services.ExportToExcelService;

/// <summary>
/// Asks for the columns in the field chooser (its choice is kept in ExcelFieldsConfig.json) and writes one row
/// per task. The headers carry the names the import preview offers, so an exported file can update the tasks.
/// </summary>
internal class ExportToExcelService : IExportToExcelService
{
    private readonly ILogger<ExportToExcelService> _logger;
    private readonly IExcelFieldsExportViewFabric _viewFabric;
    private readonly IAppDictionariesService _dictionariesService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ILocalizationService _ls;
    private readonly IDialogOpenService _dialogOpenService;

    public ExportToExcelService(ILogger<ExportToExcelService> logger, IExcelFieldsExportViewFabric viewFabric,
        IAppDictionariesService dictionariesService, ICurrentUserProvider currentUserProvider,
        ILocalizationService ls, IDialogOpenService dialogOpenService)
    {
        _logger = logger;
        _viewFabric = viewFabric;
        _dictionariesService = dictionariesService;
        _currentUserProvider = currentUserProvider;
        _ls = ls;
        _dialogOpenService = dialogOpenService;
    }

    /// <summary>
    /// Returns null when the chooser is cancelled or the export is cancelled.
    /// </summary>
    public async Task<MemoryStream> CreateSpreadsheetWorkbook(List<TaskM> tasks, Window owner, CancellationTokenSource cancellationTokenSource)
    {
        // Only the visible custom fields of the exported tasks' work types are offered.
        var types = tasks.Select(w => w.IdWorkType).Distinct().ToList();
        var customFields = _dictionariesService.GetCustomFields()
            .Where(w => w.IsVisible && (w.IsForAll || w.NewsTypeIds.Any(types.Contains)))
            .Select(w => w.GetModel());

        var view = _viewFabric.GetExcelFieldsExportView();
        var vm = new ExcelFieldsExportVM(customFields, _currentUserProvider, _ls, _dialogOpenService);
        view.DataContext = vm;
        if (!await view.ShowDialog<bool>(owner))
            return null;

        // The list loads the custom field values lazily (as the attachments export does).
        foreach (var task in tasks)
            await task.SetCustomFields(false, task.CapsRights, task.IdWorkType);
        return await Task.Run(() => CreateWorkbook(tasks, vm.ExportFieldsM, vm.GetExportCustomFields().ToList(), cancellationTokenSource.Token));
    }

    internal MemoryStream CreateWorkbook(List<TaskM> tasks, ExportFieldsM fields, List<CustomField> customFields, CancellationToken token)
    {
        _logger.LogDebug("Create workbook: {count} tasks, {fields} custom fields", tasks.Count, customFields.Count);
        var columns = GetColumns(fields);

        // With ExportNonEmptyFields a custom field is written only when some task has a value in it.
        if (fields.ExportNonEmptyFields)
            customFields = customFields.Where(f => tasks.Any(t => !string.IsNullOrWhiteSpace(CustomValue(t, f)))).ToList();
        columns.AddRange(customFields.Select(f => (f.Name, (Func<TaskM, object>)(t => CustomValue(t, f)))));

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(_ls["Tasks"] is { Length: > 0 and <= 31 } name ? name : "Tasks");
        for (int c = 0; c < columns.Count; c++)
        {
            sheet.Cell(1, c + 1).Value = columns[c].Header;
            sheet.Cell(1, c + 1).Style.Font.Bold = true;
        }

        int row = 2;
        foreach (var task in tasks)
        {
            if (token.IsCancellationRequested)
                return null;
            for (int c = 0; c < columns.Count; c++)
                sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(columns[c].Value(task));
            row++;
        }

        sheet.Columns().AdjustToContents(1, Math.Min(row, 50));
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return stream;
    }

    private List<(string Header, Func<TaskM, object> Value)> GetColumns(ExportFieldsM f)
    {
        var columns = new List<(string, Func<TaskM, object>)>();
        void Add(bool can, string header, Func<TaskM, object> value)
        {
            if (can) columns.Add((header, value));
        }

        Add(f.CanId, "ID", t => t.Id);
        Add(f.CanTitle, _ls["Title"], t => t.Title);
        Add(f.CanText, _ls["TaskText"], t => t.Text);
        Add(f.CanWorkType, _ls["WorkType"], t => t.WorkTypeName);
        Add(f.CanPriority, _ls["Priority"], t => t.PriorityName);
        Add(f.CanStage, _ls["State"], t => t.StageName);
        Add(f.CanStadium, _ls["Stadium"], t => t.StadiumName);
        Add(f.CanCreateDate, _ls["CreationDate"], t => t.CreateDate);
        Add(f.CanUpdateDate, _ls["UpdateDate"], t => t.UpdateDate);
        Add(f.CanDeadline, _ls["Deadline"], t => t.DeadLine);
        Add(f.CanCreaterOrg, _ls["OrganisationCreator"], t => t.CreaterOrgName);
        Add(f.CanCreater, _ls["Creator"], t => t.UserFio);
        Add(f.CanAssignedOrg, _ls["AssignedToOrganisation"], t => t.AssignedOrgName);
        Add(f.CanPerformer, _ls["Performer"], t => t.AssignedUserFio);
        Add(f.CanCoordinates, _ls["TaskCoordinates"], t => t.HasGeolocation
            ? FormattableString.Invariant($"{t.Latitude}, {t.Longitude}") : null);
        Add(f.CanPhotoCount, _ls["PhotoCount"], t => t.Attachments?.Count(a => a.FileType == CerebellumRestLib.Models.Enums.FileType.photo) ?? 0);
        Add(f.CanServiceObjectLayerId, _ls["ServiceObjectLayerId"], t => t.ServiceObjectLayerId);
        Add(f.CanServiceObjectLayerName, _ls["ServiceObjectLayerName"], t => t.ServiceObjectLayerTitle);
        Add(f.CanServiceObject, _ls["ServiceObject"], t => t.ServiceObjectId);
        Add(f.CanServiceObjectName, _ls["ServiceObjectName"], t => t.ServiceObjectTitle);
        Add(f.CanParentTask, _ls["ParentTask"], t => t.ParentTask?.Id);
        Add(f.CanContract, _ls["Contract"], t => t.ContractFullTitle);
        return columns;
    }

    internal static string CustomValue(TaskM task, CustomField field) =>
        task.CustomFields?.FirstOrDefault(w => w.CustomField?.Id == field.Id)?.Value?.ToString();
}
