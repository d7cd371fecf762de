/*
 * Factory that receives, through its constructor, the services an ExcelImportPreviewTableVM needs
 * and passes them to a new view model on every GetPreviewTableVM call. Each call yields a separate
 * instance that shares the same service objects. The isInsert flag, true by default, is passed
 * through unchanged.
 */
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ImportExcelService;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.ViewModels;
using IxleZo.Services.ViewsService;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Schedules.ExcelServices.Import.Abstract;

internal class ExcelImportPreviewTableVMFabric:IExcelImportPreviewTableVMFabric
{
    private readonly ILocalizationService _ls;
    private readonly IProgressBarServiceFabric _progressHelper;
    private readonly IAppDictionariesService _dictionaryService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IExcelFileServices _excelFileServices;
    private readonly IExcelTaskImporter _excelLoaderServices;
    private readonly IViewsService _viewsService;
    public ExcelImportPreviewTableVMFabric(ILocalizationService ls,
        IProgressBarServiceFabric progressHelper,
        IAppDictionariesService dictionaryService,
        ICurrentUserProvider currentUserProvider,
        IExcelFileServices excelFileServices,
        IExcelTaskImporter excelLoaderServices,
        IViewsService viewsService)
    {
        _ls = ls;
        _dictionaryService = dictionaryService;
        _progressHelper = progressHelper;
        _currentUserProvider = currentUserProvider;
        _excelFileServices = excelFileServices;
        _excelLoaderServices = excelLoaderServices;
        _viewsService = viewsService;
    }

    /// <summary>
    /// A fresh view model is built each time, so no view-model state carries over between calls.
    /// </summary>
    public ExcelImportPreviewTableVM GetPreviewTableVM(bool isInsert = true)
    {
        // Arguments are positional and must follow the view model constructor's parameter order.
        return new ExcelImportPreviewTableVM(_ls,_progressHelper, _dictionaryService, _currentUserProvider, _excelFileServices, _excelLoaderServices, _viewsService,isInsert);
    }
}
