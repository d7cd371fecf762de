/*
 * Builds a lookup from column name to a TaskField that turns one cell's text into part of an
 * imported task. Load must run first, since the dictionary exists only after FillFields. Most
 * fields use a Filler that writes into the task's TaskUnitCreate, matching names against the given
 * contracts or the application dictionaries after trimming and lowercasing. The coordinates and
 * address fields use an async Getter that yields a TaskUnitPoint instead, the address one through
 * the geocoding service. Lookups that find no match throw from First, and each field carries a
 * message key naming its validation error.
 */
using ActiveMapLayersRestAPI.Services.Abstract;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Helpers;
using IxleZo.Services.ExportToExcelService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;

namespace IxleZo.Services.ExcelServices
{
	/// <summary>
	/// Распределение полей таблицы по полям задачи
	/// </summary>
	class ExcelFieldsMapplingServices
	{
		// Сервис приложения для доступа к локализации
		private readonly ILocalizationService _ls;
		// Словари приложения 
		private readonly IAppDictionariesService _modelDictionariesProvider;
		// Сервис получения координат
		private readonly IGeocodingSearchService _geocodingSearchService;

		/// <summary>
		/// Stays null until FillFields runs, so GetTaskFieldByName needs Load to have been called.
		/// </summary>
		private Dictionary<string, TaskField> _staticFields;
		/// <summary>
		/// Заполненные поля по имени поля
		/// </summary>
		protected Dictionary<string, TaskField> StaticFields { get { return _staticFields; } }

        public ExcelFieldsMapplingServices(ILocalizationService ls, 
			IAppDictionariesService modelDictionariesProvider,
			IGeocodingSearchService geocodingSearchService)
        {
			_ls = ls;
			_modelDictionariesProvider = modelDictionariesProvider;
			_geocodingSearchService = geocodingSearchService;
        }

		/// <summary>
		/// Заполнить распределения полей
		/// </summary>
		/// <param name="contracts">Контракты</param>
		public void Load(List<Contract> contracts, ExcelFieldsService fieldsService)
        {
			// FillFields is virtual, so a derived class can add or replace fields; each call
			// builds a fresh dictionary and drops the previous mappings.
			FillFields(contracts, fieldsService);
        }

		/// <summary>
		/// Получить поле задачи по имени
		/// </summary>
		/// <param name="name">Имя поля</param>
		/// <returns>Поле</returns>
		public TaskField GetTaskFieldByName(string name)
        {
            // Keys are matched with the default string comparer, so the column header must equal
            // the field name exactly, including case; an unknown header gives null.
            if (_staticFields.TryGetValue(name, out var field))
            {
				return field;
            }
			return null;
        }

		public virtual ImportedTask GetImportedTask() => new ImportedTask();

		/// <summary>
		/// The three exact formats are tried in order with the invariant culture, so a value with
		/// hours and minutes but no seconds matches the second one. Anything else goes to
		/// DateTime.Parse in the current culture, which throws FormatException when it cannot read
		/// the text.
		/// </summary>
		internal static DateTime ParseDate(string value) =>
			DateTime.TryParseExact(value, new[] { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy" }, CultureInfo.InvariantCulture,
				DateTimeStyles.AllowWhiteSpaces, out var date) ? date : DateTime.Parse(value);

		/// <summary>
		/// Метод для заполнения полей
		/// </summary>
		protected virtual void FillFields(List<Contract> contracts, ExcelFieldsService fieldsService)
		{
            // Keys come from the fieldsService names plus the localized Latitude and Longitude
            // strings; the collection initializer throws ArgumentException if any two of them are
            // equal.
            _staticFields = new()
			{
                { fieldsService.CreationDate.Name,
					new TaskField
					{
						Name = fieldsService.CreationDate.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorCreationDate",
						Filler = (task, value) => {
							// The loader and the template write dates as dd.MM.yyyy; other text is
							// read in the current culture. Text neither can read throws
							// FormatException, reported with the ExceptionMessageKey above.
							var date = ParseDate(value);
							// The parsed local DateTime is stored as Unix time through the
							// GetUnixTime extension.
							task.TaskUnitCreate.TaskDate = date.GetUnixTime();
	                    }
						}
                },
			    { fieldsService.ContractTitle.Name,
					new TaskField
					{
						Name = fieldsService.ContractTitle.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorContract",
						Filler = (task, value) => {
							// An empty contract cell leaves ContractId untouched instead of
							// failing the lookup.
							if (string.IsNullOrWhiteSpace(value)) return;
							// Numeric text is taken as a contract id, so "12" selects the contract
							// whose Id is 12. Other text is compared with titles after trimming
							// and lowercasing, and First throws InvalidOperationException when
							// nothing matches.
							if (int.TryParse(value, out int id)){
								task.TaskUnitCreate.ContractId = contracts.First(w => w.Id == id).Id;
							} else {
								task.TaskUnitCreate.ContractId = contracts.First(w => w.Title.ToLower().Trim() == value.ToLower().Trim()).Id; ;
							}
                        }
                    }
				},
                { fieldsService.Deadline.Name,
                    new TaskField
                    {
						Name = fieldsService.Deadline.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorDeadline",
						Filler = (task, value) => {
							var deadline = ParseDate(value);
							// The deadline is compared with the local current time, so any moment
							// already past is rejected with the localized message appended to the
							// cell text.
							if (deadline < DateTime.Now)
							{
								throw new TaskFieldException(value + " " + _ls["DeadlineInFuture"]);
							}
							task.TaskUnitCreate.Deadline = deadline.GetUnixTime();
                        }
                    }
				},
				{ fieldsService.Title.Name,
					new TaskField
					{
						Name = fieldsService.Title.Name,
						ExceptionMessageKey = "",
						Filler = (task, value) => task.TaskUnitCreate.Title = value?.Replace("\n\r", " ").Replace(Environment.NewLine, "")
                    }
				},
				{
					fieldsService.Priority.Name,
					new TaskField
					{
						Name = fieldsService.Priority.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorPriority",
						Filler = (task, value) => task.TaskUnitCreate.PriorityId = _modelDictionariesProvider.GetPriorities().First(x => 
							x.Name.ToLower().Trim() == value.ToLower().Trim()).Id
                    }
				},
                { fieldsService.TaskText.Name,
					new TaskField
					{
						Name = fieldsService.TaskText.Name,
						ExceptionMessageKey = "",
						Filler = (task, value) => task.TaskUnitCreate.Text = string.IsNullOrWhiteSpace(value) ? "-" : value
                    }
				},
				{ fieldsService.WorkType.Name,
					new TaskField
					{
						Name = fieldsService.WorkType.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorWorkType",
						Filler = (task, value) => task.TaskUnitCreate.WorkTypeId = _modelDictionariesProvider.GetWorkTypes().First(x => 
							x.TypeName.ToLower().Trim() == value.ToLower().Trim()).Id
                    }
				},
				{ fieldsService.AssignedOrg.Name,
					new TaskField
					{
						Name = fieldsService.AssignedOrg.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorOrganisation",
						Filler = (task, value) => task.TaskUnitCreate.AssignedOrganizationId = _modelDictionariesProvider.GetOrganisations().First(x => 
							x.Name.ToLower().Trim() == value.ToLower().Trim()).Id
                    }
				},
                { fieldsService.Performer.Name,
                    new TaskField
                    {
                        Name = fieldsService.Performer.Name,
                        ExceptionMessageKey = "ImportExcelValidationErrorUser",
                        Filler = (task, value) => task.TaskUnitCreate.AssignedUserId = _modelDictionariesProvider.GetDepUsers()
                            .First(x => x.Fio.Trim() == value.Trim() || x.Login.Trim() == value.Trim()).Id
                    }
                },
                { fieldsService.Coordinates.Name,
					new TaskField
					{
						Name = fieldsService.Coordinates.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorPoint",
						Getter = async (value) => {
							// The split is on the exact two-character separator ", ", so "55.75,
							// 37.61" gives two parts. Text without that separator yields a single
							// part, and reading index 1 then throws IndexOutOfRangeException.
							var coordinates = value.Split(new string[]{", "}, StringSplitOptions.RemoveEmptyEntries);
							// The first part is latitude and the second is longitude.
							return new TaskUnitPoint {Lon = ParseDouble(coordinates[1]), Lat = ParseDouble(coordinates[0])};
						}
                    }
				},
				{ _ls["Latitude"],
					new TaskField
					{
						Name = _ls["Latitude"],
						ExceptionMessageKey = "ImportExcelValidationErrorPoint",
						Filler = (task, value) =>
						{
							// Separate Latitude and Longitude columns fill the same point, which
							// is created by whichever of the two runs first.
							if (task.TaskUnitPoint == null)
							{
								task.TaskUnitPoint = new TaskUnitPoint();
							}
							task.TaskUnitPoint.Lat = ParseDouble(value);
						}
                    }
				},
				{ _ls["Longitude"],
					new TaskField
					{
						Name = _ls["Longitude"],
						ExceptionMessageKey = "ImportExcelValidationErrorPoint",
						Filler = (task, value) => 
						{
							// Whichever column comes second finds the point already created and
							// sets only its own coordinate.
							if (task.TaskUnitPoint == null)
							{
								task.TaskUnitPoint = new TaskUnitPoint();
							}
							task.TaskUnitPoint.Lon = ParseDouble(value);
						}
                    }
				},
                { fieldsService.Adress.Name,
                    new TaskField
                    {
						Name = fieldsService.Adress.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorAdress",
						Getter = async (value) =>
						{
							// The second argument is passed as null, and the call is awaited
							// before any result is inspected.
							var adresses = await _geocodingSearchService.GetCoordinates(value, null);

							// A null response, an empty result list or a first result with no
							// items each yield null rather than an exception.
							if (adresses != null)
							{
								var adress = adresses.FirstOrDefault();

								if (adress == null)
								{
									return null;
								}

								// Only the first item of the first result is used, whatever
								// further candidates the geocoder returns.
								var point = adress.Items.FirstOrDefault();

								if (point == null)
								{
									return null;
								}

								return new TaskUnitPoint { Lat = point.Point.Lat, Lon = point.Point.Lon };
							}

							return null;
						}
                    }
                },
                { fieldsService.ServiceObjectId.Name,
                    new TaskField
                    {
						Name = fieldsService.ServiceObjectId.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorOther",
						Filler = (task, value) =>
						{
							// Non-numeric text is skipped silently, unlike the dictionary fields,
							// which throw when no name matches.
							if (long.TryParse(value, out var id))
							{
								task.TaskUnitCreate.ServiceObjectId = id;
							}
                        }
                    }
				},
                { fieldsService.ServiceObjectLayerId.Name,
                    new TaskField
                    {
						Name = fieldsService.ServiceObjectLayerId.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorOther",
						Filler = (task, value) =>
						{
							// The layer id is parsed as a long like the object id; unparsable text
							// leaves the property unchanged.
							if (long.TryParse(value, out var id))
							{
								task.TaskUnitCreate.ServiceObjectLayerId = id;
							}
                        }
                    }
				},
                { fieldsService.ParentTaskId.Name,
                    new TaskField
                    {
						Name = fieldsService.ParentTaskId.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorOther",
						Filler = (task, value) =>
						{
							// The parent id is parsed as int, while the two service object ids
							// above are parsed as long.
							if (int.TryParse(value, out var id))
							{
								task.TaskUnitCreate.ParentId = id;
							}
                        }
                    }
				},
                { fieldsService.TaskId.Name,
                    new TaskField
                    {
						Name = fieldsService.TaskId.Name,
						ExceptionMessageKey = "ImportExcelValidationErrorOther",
						Filler = (task, value) =>
						{
							if (int.TryParse(value, out var id))
							{
								// The id goes to the imported task itself, not into TaskUnitCreate
								// like the other fields.
								task.TaskId = id;
							}
                        }
                    }
				},
                { fieldsService.State.Name,
                    new TaskField
                    {
                        Name = fieldsService.State.Name,
                        ExceptionMessageKey = "ImportExcelValidationErrorOther",
                        Filler = (task, value) => task.TaskUnitCreate.StatusId = _modelDictionariesProvider.GetStages().FirstOrDefault(w => w.Name.ToLower().Trim() == value.ToLower().Trim()).Id
                    }
                },
            };
        }

		/// <summary>
		/// Both '.' and ',' are replaced with the current culture's number decimal separator.
		/// With a "," separator, "37.61" and "37,61" both give 37.61. Text with a thousands
		/// separator also has it replaced, so it does not parse as intended.
		/// </summary>
		private double ParseDouble(string input) => double.Parse(Regex.Replace
			(input, @"[\.\,]", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
	}
}
