/*
 * Creates an ExcelImportPreviewTableVM for previewing spreadsheet rows, in insert mode by default
 * or in update mode when isInsert is false.
 */
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.ViewModels;

namespace IxleZo.Schedules.ExcelServices.Import.Abstract;

internal interface IExcelImportPreviewTableVMFabric
{
    /// <summary>
    /// Получить Вью-модель пред просмотра таблицы 
    /// </summary>
    /// <param name="isInsert">Добавление, обновление</param>
    /// <returns>Вью-модель пред просмотра таблицы </returns>
    ExcelImportPreviewTableVM GetPreviewTableVM(bool isInsert = true);
}
