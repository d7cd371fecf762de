/*
 * Extends the shared Excel import field mapping with two schedule columns, a launch date and a
 * time of day. Each column gets a filler delegate that parses the cell text onto the task.
 * GetImportedTask creates ScheduleImportedTask instances, so these fillers' type checks succeed
 * and the values are written.
 */
using System;
using System.Collections.Generic;

namespace IxleZo.Services.ExcelServices
{
    internal class ScheduleExcelFieldsMapplingServices : Services.ExcelServices.ExcelFieldsMapplingServices
    {
        public ScheduleExcelFieldsMapplingServices(
            DesktopCoreLib.Services.LocalizationService.ILocalizationService ls,
            DesktopCoreLib.Services.AppDictionariesService.IAppDictionariesService modelDictionariesProvider,
            ActiveMapLayersRestAPI.Services.Abstract.IGeocodingSearchService geocodingSearchService) : base(ls, modelDictionariesProvider, geocodingSearchService)
        {

        }
        protected override void FillFields(List<CerebellumRestLib.Models.JSON.Entities.Сontracts.Contract> contracts, Services.ExportToExcelService.ExcelFieldsService fieldsService)
        {
            // The base columns are registered first, and the two schedule columns are added after
            // them.
            base.FillFields(contracts, fieldsService);

            this.StaticFields.Add(fieldsService.ScheduleLaunchDate.Name,
                            new DesktopCoreLib.Models.Schedule.Import.TaskField()
                            {
                                Name = fieldsService.ScheduleLaunchDate.Name,
                                ExceptionMessageKey = "ImportExcelValidationErrorDeadline",
                                Filler = (task, value) =>
                                {
                                    // Tasks of any other type are left untouched, and the cell
                                    // value is ignored.
                                    if (task is DesktopCoreLib.Models.Import.ScheduleImportedTask importedTask)
                                    {
                                        // DateTime.Parse uses the current culture and throws a
                                        // FormatException on text it cannot read.
                                        var date = DateTime.Parse(value);
                                        importedTask.LaunchDate = date;
                                    }
                                }
                            });

            this.StaticFields.Add(fieldsService.ScheduleTime.Name,
                new DesktopCoreLib.Models.Schedule.Import.TaskField()
                {
                    Name = fieldsService.ScheduleTime.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorDeadline",
                    Filler = (task, value) =>
                    {
                        if (task is DesktopCoreLib.Models.Import.ScheduleImportedTask importedTask)
                        {
                            var time = DateTime.Parse(value);
                            // Only hours, minutes and seconds are kept, so "14:30:15.5" becomes
                            // 14:30:15; any date part is dropped.
                            importedTask.Time = new TimeSpan(time.Hour, time.Minute, time.Second);
                        }
                    }
                });
        }

        public override DesktopCoreLib.Models.Import.ImportedTask GetImportedTask()
        {
            // Returning this subtype lets the schedule fillers above match it.
            return new DesktopCoreLib.Models.Import.ScheduleImportedTask();
        }
    }
}
