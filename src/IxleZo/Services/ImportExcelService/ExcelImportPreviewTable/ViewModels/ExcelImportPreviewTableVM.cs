/*
 * Concrete task-import preview that supplies the list of target fields the spreadsheet columns can
 * be matched to. It builds the list from fixed localized task attributes plus the custom fields in
 * the dictionary service. An update import also gets an "ID" field, which an insert import does
 * not.
 */
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ViewsService;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.ViewModels;

internal class ExcelImportPreviewTableVM : ExcelImportPreviewTable
{
    /// <summary>
    /// Kept here because the base class holds its own copies privately.
    /// </summary>
    private readonly ILocalizationService _ls;
    private readonly IAppDictionariesService _dictionaryService;

    public ExcelImportPreviewTableVM(
        ILocalizationService ls,
        IProgressBarServiceFabric progressHelper,
        IAppDictionariesService dictionaryService,
        ICurrentUserProvider currentUserProvider,
        IExcelFileServices excelFileServices,
        IExcelLoaderServices excelLoaderServices,
        IViewsService viewsService,
        bool isInsert = true) : base(
            ls, progressHelper, dictionaryService, currentUserProvider, excelFileServices, excelLoaderServices, viewsService, isInsert)
    {
        _ls = ls;
        _dictionaryService = dictionaryService;
    }

    /// <summary>
    /// Rebuilds Fields in place on each call, so repeated loads never duplicate entries. An insert
    /// gets 13 standard fields; an update gets 14, with ID first.
    /// </summary>
    protected override void LoadFields()
    {
        Fields.Clear();

        if (!IsInsert)
        {
            // A literal, unlocalized name, added only when updating existing tasks.
            Fields.Add(new ExcelField("ID"));
        }

        Fields.Add(new ExcelField(_ls["Title"]));
        Fields.Add(new ExcelField(_ls["TaskText"]));
        Fields.Add(new ExcelField(_ls["AssignedToOrganisation"]));
        Fields.Add(new ExcelField(_ls["Performer"]));
        Fields.Add(new ExcelField(_ls["Deadline"]));
        Fields.Add(new ExcelField(_ls["WorkType"]));
        Fields.Add(new ExcelField(_ls["Priority"]));
        Fields.Add(new ExcelField(_ls["CreationDate"]));
        Fields.Add(new ExcelField(_ls["ServiceObjectLayerId"]));
        Fields.Add(new ExcelField(_ls["ServiceObject"]));
        Fields.Add(new ExcelField(_ls["ParentTask"]));
        Fields.Add(new ExcelField(_ls["State"]));
        Fields.Add(new ExcelField(_ls["Contract"]));

        var customFields = _dictionaryService.GetCustomFields();

        foreach (var customField in customFields)
        {
            // Custom fields use their NameRus text as the field name and are tagged CustomField to
            // tell them apart from the standard ones.
            Fields.Add(new ExcelField(customField.NameRus, ExcelFieldType.CustomField));
        }

        // The list reference never changes, so this notice is what tells bindings to re-read it.
        OnPropertyChanged(() => Fields);
    }
}
