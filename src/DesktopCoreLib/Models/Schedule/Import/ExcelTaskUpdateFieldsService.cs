/*
 * Compares one existing task with one row imported from a spreadsheet and copies the differing
 * values into an update object that the caller supplies. Each public field property returns a
 * fresh ExcelTaskUpdateField whose Filler closure reads the two tasks held here and writes into
 * the update passed to it, together with a capability flag and a field name used in messages. All
 * fillers share one error buffer and the HasChanged flag, so the caller runs the fillers it needs
 * on the same instance and then reads HasChanged and GetErrorsList. Failures inside a filler are
 * caught and logged as text and are never rethrown.
 */
using System;
using System.Linq;
using System.Text;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Services.LocalizationService;

namespace DesktopCoreLib.Models.Schedule.Import
{
    public class ExcelTaskUpdateFieldsService
    {
        private readonly ILocalizationService _ls;
        /// <summary>
        /// One buffer per instance: every filler appends tab-indented lines here, so the errors
        /// from all fields of one imported row end up in one text.
        /// </summary>
        private readonly StringBuilder _errorList;

        private readonly TaskEntity _currentTask;
        private readonly ImportedTask _importedTask;

        /// <summary>
        /// Holds one current task and its imported counterpart for the whole life of the instance,
        /// and the fillers read them only when invoked, not when a property is read.
        /// </summary>
        public ExcelTaskUpdateFieldsService(ILocalizationService ls, TaskEntity currentTask, ImportedTask importedTask)
        {
            _errorList = new StringBuilder();

            _ls = ls;
            _currentTask = currentTask;
            _importedTask = importedTask;
        }

        /// <summary>
        /// Only ever set to true and never reset, so after several fillers have run it tells
        /// whether at least one of them wrote a value into the update.
        /// </summary>
        public bool HasChanged { get; private set; }

        public ExcelTaskUpdateField AssignedTo
        {
            // Organization change: when the ids differ and the capability flag is set, the
            // imported id is copied, and when they differ without the capability only an error
            // line is added and the update is left untouched.
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        if (_currentTask.AssignedOrganizationId !=
                            _importedTask.TaskUnitCreate.AssignedOrganizationId)
                        {
                            if (capability)
                            {
                                // A null imported organization becomes 0, e.g. current id 5 and
                                // imported null differ, so the update receives 0.
                                taskUnitUpdate.AssignedOrganizationId =
                                    _importedTask.TaskUnitCreate.AssignedOrganizationId ?? 0;
                                HasChanged = true;
                            }
                            else
                            {
                                _errorList.AppendLine($"\t{_ls.Localize("BatchEditErrorOrganisation")}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The field name and the exception text go on two tab-indented lines, so a
                        // null reference while reading either task is reported here instead of
                        // reaching the caller.
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField AssignedToUser
        {
            // Same rule as AssignedTo, but for the performer: a difference is applied only with
            // the capability flag, otherwise BatchEditErrorPerformer is logged, and a null
            // imported id becomes 0.
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        if (_currentTask.AssignedUserId != _importedTask.TaskUnitCreate.AssignedUserId)
                        {
                            if (capability)
                            {
                                taskUnitUpdate.AssignedUserId = _importedTask.TaskUnitCreate.AssignedUserId ?? 0;
                                HasChanged = true;
                            }
                            else
                            {
                                _errorList.AppendLine($"\t{_ls.Localize("BatchEditErrorPerformer")}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField Deadline
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        // Deadline, Title, Text, WorkType and Priority ignore the capability flag
                        // and copy the imported value whenever it differs from the current one.
                        if (_currentTask.Deadline != _importedTask.TaskUnitCreate.Deadline)
                        {
                            taskUnitUpdate.Deadline = _importedTask.TaskUnitCreate.Deadline;
                            HasChanged = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField Parent
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        if (_currentTask?.Parent?.Id != _importedTask.TaskUnitCreate?.ParentId)
                        {
                            // Writing ParentId needs the capability flag, and without it a
                            // difference only logs CantUpdateParentTask.
                            if (capability)
                            {
                                taskUnitUpdate.ParentId = _importedTask.TaskUnitCreate.ParentId;
                                HasChanged = true;
                            }
                            else
                            {
                                _errorList.AppendLine($"\t{_ls.Localize("CantUpdateParentTask")}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField CustomFields
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        // Custom fields are not compared with the current task: with the
                        // capability the imported collection is always assigned, and without it an
                        // error is logged even when nothing would change.
                        if (capability)
                        {
                            taskUnitUpdate.Fields = _importedTask.TaskUnitCreate.Fields;
                            // Assigning a null or empty collection still happens, but it does not
                            // count as a change.
                            if (taskUnitUpdate.Fields != null && taskUnitUpdate.Fields.Any())
                            {
                                HasChanged = true;
                            }
                        }
                        else
                        {
                            _errorList.AppendLine($"\t{_ls.Localize("CantUpdateCustomFields")}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInCustomField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField Title
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        // A null current title makes Equals throw inside the try, so that case is
                        // reported through the catch as a field error.
                        if (!_currentTask.Title.Equals(_importedTask.TaskUnitCreate.Title))
                        {
                            taskUnitUpdate.Title = _importedTask.TaskUnitCreate.Title;
                            HasChanged = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField Text
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        // Same comparison as Title, so a null current text also ends in the catch
                        // block.
                        if (!_currentTask.Text.Equals(_importedTask.TaskUnitCreate.Text))
                        {
                            taskUnitUpdate.Text = _importedTask.TaskUnitCreate.Text;
                            HasChanged = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField WorkType
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        if (_currentTask.WorkTypeId != _importedTask.TaskUnitCreate.WorkTypeId)
                        {
                            taskUnitUpdate.WorkTypeId = _importedTask.TaskUnitCreate.WorkTypeId;
                            HasChanged = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField Priority
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        if (_currentTask.PriorityId != _importedTask.TaskUnitCreate.PriorityId)
                        {
                            taskUnitUpdate.PriorityId = _importedTask.TaskUnitCreate.PriorityId;
                            HasChanged = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField Status
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        if (_currentTask.StatusId != _importedTask.TaskUnitCreate.StatusId)
                        {
                            // Stage changes need the capability flag, and without it
                            // BatchEditErrorStage is logged.
                            if (capability)
                            {
                                taskUnitUpdate.StatusId = _importedTask.TaskUnitCreate.StatusId;
                                HasChanged = true;
                            }
                            else
                            {
                                _errorList.AppendLine($"\t{_ls.Localize("BatchEditErrorStage")}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField Coordinates
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        // A difference in either coordinate triggers the update, and because of
                        // the null-conditional access a missing imported point compares as null
                        // against the current latitude and longitude.
                        if (_currentTask?.Latitude != _importedTask?.TaskUnitPoint?.Lat ||
                            _currentTask?.Longitude != _importedTask?.TaskUnitPoint?.Lon)
                        {
                            if (capability)
                            {
                                // The point is stored longitude first, then latitude, e.g.
                                // imported Lat 55.7 and Lon 37.5 give [37.5, 55.7], and a missing
                                // imported point sets it to null.
                                taskUnitUpdate.Point = _importedTask?.TaskUnitPoint != null
                                    ? new[]
                                    {
                                        _importedTask.TaskUnitPoint.Lon, _importedTask.TaskUnitPoint.Lat
                                    }
                                    : null;
                                HasChanged = true;
                            }
                            else
                            {
                                _errorList.AppendLine($"\t{_ls.Localize("CantUpdatePoints")}");
                            }
                        }
                    }

                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField ServiceObjectLayerId
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        // The layer is only filled in, never replaced: it is written only when the
                        // current task has none and the import supplies one, and without the
                        // capability the value is skipped with no error line.
                        if (!_currentTask.ServiceObjectLayerId.HasValue &&
                            _importedTask.TaskUnitCreate.ServiceObjectLayerId.HasValue)
                        {
                            if (capability)
                            {
                                taskUnitUpdate.ServiceObjectLayerId =
                                    _importedTask.TaskUnitCreate.ServiceObjectLayerId ?? 0;
                                HasChanged = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        public ExcelTaskUpdateField ServiceObjectId
        {
            get => new ExcelTaskUpdateField
            {
                Filler = (taskUnitUpdate, capability, fieldName) =>
                {
                    try
                    {
                        // Same fill-only rule as ServiceObjectLayerId, applied to the service
                        // object id.
                        if (!_currentTask.ServiceObjectId.HasValue &&
                            _importedTask.TaskUnitCreate.ServiceObjectId.HasValue)
                        {
                            if (capability)
                            {
                                taskUnitUpdate.ServiceObjectId = _importedTask.TaskUnitCreate.ServiceObjectId ?? 0;
                                HasChanged = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _errorList.AppendLine($"\t{_ls.Localize("ErrorInField")} '{fieldName}':\n\t{ex.Message}");
                    }
                }
            };
        }

        /// <summary>
        /// Returns everything logged so far by all fillers, and an empty string means no filler
        /// reported a problem.
        /// </summary>
        public string GetErrorsList() => _errorList.ToString();
    }
}
