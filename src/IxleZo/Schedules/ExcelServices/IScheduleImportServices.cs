/*
 * Imports timetables from an Excel file at a given path and reports success as a bool. The
 * progress bar service and owner window are both nullable, so the import can run without either.
 */
using Avalonia.Controls;
using IxleZo.Services.ProgressBarService;
using System.Threading.Tasks;

namespace IxleZo.Schedules.ExcelServices;

internal interface IScheduleImportServices
{
    /// <summary>
    /// Импортировать расписание из ексель файла
    /// </summary>
    /// <param name="filePath">Путь до ексель файла</param>
    /// <param name="progressBarService">Для обновления окна прогресса бара</param>
    /// <param name="window">Окно импортера</param>
    /// <returns>Результат импорта</returns>
    Task<bool> ImportSchedules(string filePath, IProgressBarService? progressBarService, Window? window); 
}
