/*
 * Maps spreadsheet column names to actions that write a cell's text into an ImportedTask, and
 * checks imported tasks against the loaded contracts. The constructor builds a fixed list of
 * TaskField entries. Each entry pairs a column name with an error message key and either a
 * synchronous Filler that sets task properties or an async Getter that yields a TaskUnitPoint.
 * Callers look entries up with GetTaskField and invoke them for each cell. The contract filler and
 * IsValidContract both read the contract list that LoadContracts fills, so LoadContracts must run
 * before either is used; until then the list is null.
 */
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Services.ExportToExcelService;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using ActiveMapLayersRestAPI.Services.Abstract;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CerebellumRestLib.Models.Enums;

namespace IxleZo.Services.ImportExcelService
{
    /// <summary>
    /// Класс имеет функции, общие для всех файлов значений заполнения полей
    /// <seealso cref="ImportExcelSnapshotProvider"/>
    /// <seealso cref="ImportExcelMassCreatorProvider"/>
    /// </summary>
    class TaskFieldsHelper
    {
        /// <summary>
        /// сервис полей
        /// </summary>
        private readonly ExcelFieldsService _fieldsService;
        /// <summary>
        /// справочники, заданные в переменных
        /// </summary>
        private readonly List<TaskField> _staticFields;
        /// <summary>
        /// сервис локализации
        /// </summary>
        private readonly ILocalizationService _ls;
        /// <summary>
        /// сервис данных справочников
        /// </summary>
        private readonly IAppDictionariesService _modelDictionariesProvider;
        /// <summary>
        /// провайдер геокодинга
        /// </summary>
        private readonly IGeocodingSearchService _geocodingSearchService;
        /// <summary>
        /// провайдер текущего пользователя
        /// </summary>
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// контракты
        /// </summary>
        private List<Contract> _contracts;

        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="excelFieldsService"></param>
        /// <param name="ls"></param>
        /// <param name="appDictionariesService"></param>
        /// <param name="geocodingSearchService"></param>
        /// <param name="currentUserProvider"></param>
        public TaskFieldsHelper(ExcelFieldsService excelFieldsService,
            ILocalizationService ls,
            IAppDictionariesService appDictionariesService,
            IGeocodingSearchService geocodingSearchService,
            ICurrentUserProvider currentUserProvider)
        {
            _fieldsService = excelFieldsService;
            _ls = ls;
            _modelDictionariesProvider = appDictionariesService;
            _geocodingSearchService = geocodingSearchService;
            _currentUserProvider = currentUserProvider;
            // Column names come from the fields service, except Latitude and Longitude, which use
            // localized strings, so matching those headers depends on the current localization.
            // GetTaskField returns the first entry that satisfies the predicate, so list order
            // decides which entry is returned if two names coincide.
            _staticFields = new()
            {
                new()
                {
                    Name = _fieldsService.CreationDate.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorCreationDate",
                    Filler = (task, value) =>
                    {
                        // DateTime.Parse uses the current culture and throws on empty or
                        // unparseable text; the parsed value is stored through GetUnixTime.
                        var time = DateTime.Parse(value);
                        task.TaskUnitCreate.TaskDate = time.GetUnixTime();
                    }
                },
                new()
                {
                    Name = _fieldsService.ContractTitle.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorContract",
                    Filler = (task, value) =>
                    {
                        // A blank cell leaves ContractId unset, which IsValidContract treats as
                        // valid.
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Numeric text is matched only against Id, never against titles: "12"
                            // finds the contract with Id 12 and fails even if a contract is titled
                            // "12". Other text is compared with titles after trimming and
                            // lower-casing, so " Main " matches "main". First throws when nothing
                            // matches, and _contracts is null until LoadContracts has run.
                            if (int.TryParse(value, out var numericValue))
                            {
                                task.TaskUnitCreate.ContractId =
                                    _contracts.First(w => w.Id == numericValue)
                                        .Id;
                            }
                            else
                            {
                                task.TaskUnitCreate.ContractId = _contracts.First(w =>
                                    w.Title.ToLower()
                                        .Trim() == value
                                        .ToLower()
                                        .Trim()).Id;
                            }
                        }
                    }
                },
                new TaskField
                {
                    Name = _fieldsService.Deadline.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorDeadline",
                    Filler = (task, value) =>
                    {
                        var time = DateTime.Parse(value);
                        // A deadline earlier than the current local time is not stored; it raises
                        // a TaskFieldException carrying the cell text and the localized
                        // DeadlineInFuture message.
                        if (time < DateTime.Now)
                        {
                            throw new TaskFieldException(value + " " + _ls["DeadlineInFuture"]);
                        }
                        else
                        {
                            task.TaskUnitCreate.Deadline = time.GetUnixTime();
                        }
                    }
                },
                new()
                {
                    Name = _fieldsService.Title.Name,
                    ExceptionMessageKey = string.Empty,
                    Filler = (task, value) =>
                    {
                        // A "\n\r" pair becomes one space, so "a\n\rb" gives "a b";
                        // Environment.NewLine sequences are then removed without a space. A null
                        // cell stays null.
                        task.TaskUnitCreate.Title = value?.Replace("\n\r", " ").Replace(Environment.NewLine, "");
                    }
                },
                new TaskField
                {
                    Name = _fieldsService.Priority.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorPriority",
                    Filler = (task, value) =>
                    {
                        // Priority, work type, organisation and stage lookups compare trimmed,
                        // lower-cased names. Here First throws when no dictionary entry matches,
                        // and a null cell throws on ToLower.
                        task.TaskUnitCreate.PriorityId =
                            _modelDictionariesProvider.GetPriorities().First(x => x.Name.ToLower().Trim() ==
                                    value
                                        .ToLower().Trim())
                                .Id;
                    }
                },
                new()
                {
                    Name = _fieldsService.TaskText.Name,
                    ExceptionMessageKey = string.Empty,
                    Filler = (task, value) =>
                    {
                        // Empty or whitespace text is replaced by "-", so this filler never leaves
                        // Text empty.
                        task.TaskUnitCreate.Text = string.IsNullOrWhiteSpace(value) ? "-" : value;
                    }
                },
                new()
                {
                    Name = _fieldsService.WorkType.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorWorkType",
                    Filler = (task, value) =>
                    {
                        task.TaskUnitCreate.WorkTypeId =
                            _modelDictionariesProvider.GetWorkTypes().First(x => x.TypeName.ToLower().Trim() ==
                                value
                                    .ToLower().Trim())
                                .Id;
                    }
                },
                new()
                {
                    Name = _fieldsService.AssignedOrg.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorOrganisation",
                    Filler = (task, value) =>
                    {
                        task.TaskUnitCreate.AssignedOrganizationId =
                            _modelDictionariesProvider.GetOrganisations().First(x => x.Name.ToLower().Trim() ==
                                    value
                                        .ToLower().Trim())
                                .Id;
                    }
                },
                new()
                {
                    Name = _fieldsService.Performer.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorUser",
                    Filler = (task, value) =>
                    {
                        // Unlike the other dictionary lookups, the performer must equal Fio or
                        // Login exactly, with no trimming or case folding.
                        task.TaskUnitCreate.AssignedUserId =
                            _modelDictionariesProvider.GetDepUsers().First(x => x.Fio == value || x.Login == value)
                                .Id;
                    }
                },
                new()
                {
                    Name = _fieldsService.Coordinates.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorPoint",
                    Getter = async value =>
                    {
                        // Expects "lat, lon" with a comma and a space, so "55.75, 37.62" splits
                        // into Lat 55.75 and Lon 37.62. The split runs before ParseDouble rewrites
                        // commas, so decimal commas inside each part still work. A cell without
                        // that separator yields one part, and coords[1] throws.
                        var coords = value.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                        return new TaskUnitPoint
                        {
                            Lon = ParseDouble(coords[1]), Lat = ParseDouble(coords[0])
                        };
                    }
                },
                new()
                {
                    Name = _ls["Latitude"],
                    ExceptionMessageKey = "ImportExcelValidationErrorPoint",
                    Filler = (task, value) =>
                    {
                        // The point is created on demand, so the Latitude and Longitude columns
                        // can be filled in either order and each sets only its own coordinate.
                        task.TaskUnitPoint ??= new();
                        task.TaskUnitPoint.Lat = ParseDouble(value);
                    }
                },
                new()
                {
                    Name = _ls["Longitude"],
                    ExceptionMessageKey = "ImportExcelValidationErrorPoint",
                    Filler = (task, value) =>
                    {
                        task.TaskUnitPoint ??= new();
                        task.TaskUnitPoint.Lon = ParseDouble(value);
                    }
                },
                new()
                {
                    Name = _fieldsService.Adress.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorAdress",
                    Getter = async value =>
                    {
                        // Geocodes the address text and takes the first item of the first result.
                        // Null is returned when the service returns nothing or either level is
                        // empty.
                        var coordinates = await _geocodingSearchService.GetCoordinates(value, null);
                        if (coordinates != null)
                        {
                            var coordinate = coordinates.FirstOrDefault();
                            if (coordinate == null)
                            {
                                return null;
                            }

                            var point = coordinate.Items.FirstOrDefault();
                            if (point == null)
                            {
                                return null;
                            }

                            return new TaskUnitPoint() { Lat = point.Point.Lat, Lon = point.Point.Lon };
                        }

                        return null;
                    }
                },
                new()
                {
                    Name = _fieldsService.ServiceObjectId.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorOther",
                    Filler = (task, value) =>
                    {
                        // The fillers for the service object, layer, parent task and task ids use
                        // TryParse. They leave the property unchanged, without throwing, when the
                        // text is not a number.
                        if (long.TryParse(value, out var numericValue))
                        {
                            task.TaskUnitCreate.ServiceObjectId = numericValue;
                        }
                    }
                },
                new()
                {
                    Name = _fieldsService.ServiceObjectLayerId.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorOther",
                    Filler = (task, value) =>
                    {
                        if (long.TryParse(value, out var numericValue))
                        {
                            task.TaskUnitCreate.ServiceObjectLayerId = numericValue;
                        }
                    }
                },
                new()
                {
                    Name = _fieldsService.ParentTaskId.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorOther",
                    Filler = (task, value) =>
                    {
                        if (int.TryParse(value, out var numericValue))
                        {
                            task.TaskUnitCreate.ParentId = numericValue;
                        }
                    }
                },
                new()
                {
                    Name = _fieldsService.TaskId.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorOther",
                    Filler = (task, value) =>
                    {
                        if (int.TryParse(value, out var numericValue))
                        {
                            // This id is set on the imported task itself, not on TaskUnitCreate.
                            task.TaskId = numericValue;
                        }
                    }
                },
                new()
                {
                    Name = _fieldsService.State.Name,
                    ExceptionMessageKey = "ImportExcelValidationErrorOther",
                    Filler = (task, value) =>
                    {
                        task.TaskUnitCreate.StatusId =
                            _modelDictionariesProvider.GetStages().FirstOrDefault(w => w.Name.ToLower().Trim() == value.ToLower().Trim())
                                .Id;
                    }
                }
            };
        }

        /// <summary>
        /// Exposes the same list instance that LoadContracts fills; it is null before the first
        /// load.
        /// </summary>
        public List<Contract> Contracts => _contracts;

        /// <summary>
        /// загружает контракты
        /// </summary>
        public void LoadContracts()
        {
            // The list is cleared and refilled rather than replaced, so a reference taken from
            // Contracts earlier sees the reloaded contents.
            _contracts ??= new();
            _contracts.Clear();
            var contracts = _modelDictionariesProvider.GetContracts();
            var user = _currentUserProvider.GetCurrentUser();
            // Contractor and PublicClient users may use only contracts that grant task creation
            // and are assigned to their own organisation, which is looked up by the user's
            // DepartamentId.
            bool needGrant = user.Role == UserRole.Contractor ||
                              user.Role == UserRole.PublicClient;

            Organization org = null;
            if (needGrant)
            {
                org = _modelDictionariesProvider.GetOrganisations()
                    .FirstOrDefault(w => w.Id == user.DepartamentId);
            }
            // Keeps contracts that are not deleted, have started and have not yet finished, and
            // pass the role check. Dates are compared in local time, and a missing date counts as
            // open. If a restricted user's organisation is not found, that user gets no contracts.
            // Results are ordered by title.
            foreach (var contract in contracts.Where(w =>
                        w.Deleted == false &&
                        (w.FinishDate == null || w.FinishDate.Value.ToLocalTime() > DateTime.Now) &&
                         (w.StartDate == null || w.StartDate.Value.ToLocalTime() < DateTime.Now) &&
                         (!needGrant || (org != null && w.GrantTaskCreation && w.AssignedOrganization.Id == org.Id))
                        )
                    .OrderBy(w => w.Title))
            {
                _contracts.Add(contract);
            }
        }

        /// <summary>
        /// возвращает заполнение поля по условиям
        /// </summary>
        /// <param name="predicate">условие</param>
        /// <returns></returns>
        public TaskField GetTaskField(Func<TaskField, bool> predicate)
        {
            // Returns null when no entry matches, so callers must handle unknown columns.
            return _staticFields.FirstOrDefault(predicate);
        }

        /// <summary>
        /// проверяет корректность контракта и задачи
        /// </summary>
        /// <param name="task">задача</param>
        /// <returns></returns>
        public bool IsValidContract(ImportedTask task)
        {
            // A task without a contract is accepted, and so is one whose contract is absent from
            // the loaded list or has no groups.
            if (!task.TaskUnitCreate.ContractId.HasValue)
            {
                return true;
            }
            var contract = _contracts.FirstOrDefault(w => w.Id == task.TaskUnitCreate.ContractId);
            if (contract == null || contract.Groups == null || !contract.Groups.Any())
            {
                return true;
            }
            // Groups are alternatives: the task passes if any one group accepts it. A group
            // accepts when its type list is empty or contains the task's WorkTypeId, and its
            // object list is empty, the task has no ServiceObjectId, or the (layer, object) pair
            // is listed. For example, a group limited to work type 3 skips a task of type 5, and
            // if no other group accepts that task the result is false.
            foreach (var group in contract.Groups)
            {
                if (group.Types.Any())
                {
                    if (!group.Types.Any(w => w.Id == task.TaskUnitCreate.WorkTypeId))
                    {
                        continue;
                    }
                }

                if (group.Objects.Any())
                {
                    if (task.TaskUnitCreate.ServiceObjectId != null)
                    {
                        // Both ids are cast to int before comparison, and ServiceObjectLayerId
                        // must have a value whenever ServiceObjectId does, or .Value throws.
                        if (!group.Objects.Any(w => w.LayerId == (int)task.TaskUnitCreate.ServiceObjectLayerId.Value &&
                                                    w.ObjectId == (int)task.TaskUnitCreate.ServiceObjectId.Value))
                        {
                            continue;
                        }
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// парсит число
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private double ParseDouble(string input)
        {
            // Both '.' and ',' are treated as the decimal mark and replaced with the current
            // culture's number separator. Because of this, a value that contains a thousands
            // separator as well as a decimal mark, such as "1,234.5", fails to parse.
            return double.Parse(Regex.Replace(input,
                "[\\.\\,]",
                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
        }
    }
}
