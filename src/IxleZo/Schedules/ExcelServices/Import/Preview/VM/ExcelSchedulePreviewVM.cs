/*
 * Preview table view model for importing schedules from Excel. It reuses the
 * ExcelImportPreviewTable base and supplies only the list of target fields that columns can be
 * mapped to. LoadFields rebuilds Fields from scratch in a fixed order: thirteen task fields with
 * localized titles, then one entry per custom field from the dictionary service, then launch date
 * and launch time marked as schedule fields. It then raises a change notification for Fields.
 */
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.ViewModels;
using IxleZo.Services.ViewsService;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Schedules.ExcelServices.Import.Preview.VM;

internal class ExcelSchedulePreviewVM : ExcelImportPreviewTable
{
    private readonly ILocalizationService _ls;
    private readonly IAppDictionariesService _dictionaryService;
		
    public ExcelSchedulePreviewVM(
        ILocalizationService ls,
        IProgressBarServiceFabric progressHelper,
        IAppDictionariesService dictionaryService,
        ICurrentUserProvider currentUserProvider,
        IExcelFileServices excelFileServices,
        IExcelLoaderServices excelLoaderServices,
        IViewsService viewsService, 
        bool isInsert = true) : base(ls, progressHelper, dictionaryService, currentUserProvider, excelFileServices, excelLoaderServices, viewsService,isInsert)
    {
        // The base class also receives these services; copies are kept here because LoadFields
        // needs them.
        _ls = ls;
        _dictionaryService = dictionaryService;
    }

    protected override void LoadFields()
    {
        // Clearing first keeps repeated calls from adding duplicate entries.
        Fields.Clear();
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
        // The custom field count varies, so the positions of the two schedule fields that follow
        // depend on it.
        foreach (var customField in _dictionaryService.GetCustomFields())
        {
            // Custom field labels use NameRus as given, without a localization lookup, and are
            // tagged CustomField.
            Fields.Add(new ExcelField(customField.NameRus,ExcelFieldType.CustomField));
        }
        Fields.Add(new ExcelField(_ls["LaunchDate"],ExcelFieldType.ScheduleField));
        Fields.Add(new ExcelField(_ls["LaunchTime"],ExcelFieldType.ScheduleField));
        // Notifies bindings that Fields changed so views re-read the rebuilt list.
        OnPropertyChanged(() => Fields);
    }
		
}
