using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Tools;
using IxleZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;

namespace IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models
{
    /// <summary>
    /// Модель для выбора полей
    /// </summary>
    class ExportFieldsM : ViewModelBase
    {
        /// <summary>
        /// Возможно ли выбрать поле "Дата создания"
        /// </summary>
        private bool _canCreateDate = true;
        /// <summary>
        /// Возможно ли выбрать поле "Дата обновления"
        /// </summary>
        private bool _canUpdateDate = true;
        /// <summary>
        /// Возможно ли выбрать поле "Крайний срок"
        /// </summary>
        private bool _canDeadline = true;
        /// <summary>
        /// Возможно ли выбрать поле "Клиент"
        /// </summary>
        private bool _canText = true;
        /// <summary>
        /// Возможно ли выбрать поле "Район"
        /// </summary>
        private bool _canStadium = true;
        /// <summary>
        /// Возможно ли выбрать поле "Стадия"
        /// </summary>
        private bool _canStage = true;
        /// <summary>
        /// Возможно ли выбрать поле "Организация создателя"
        /// </summary>
        private bool _canCreaterOrg = true;
        /// <summary>
        /// Возможно ли выбрать поле "Назначенная организация"
        /// </summary>
        private bool _canAssignedOrg = true;
        /// <summary>
        /// Возможно ли выбрать поле "Исполнитель"
        /// </summary>
        private bool _canPerformer = true;
        /// <summary>
        /// Возможно ли выбрать поле "Создатель"
        /// </summary>
        private bool _canCreater = true;
        /// <summary>
        /// Возможно ли выбрать поле "Координаты"
        /// </summary>
        private bool _canCoordinates = true;
        /// <summary>
        /// Возможно ли выбрать поле "Фото"
        /// </summary>
        private bool _canPhotoCount = true;
        /// <summary>
        /// Возможно ли выбрать поле "ID слоя объекта обслуживания"
        /// </summary>
        private bool _canServiceObjectLayerId = true;
        /// <summary>
        /// Возможно ли выбрать поле "Слоя объекта обслуживания"
        /// </summary>
        private bool _canServiceObjectLayerName = true;
        /// <summary>
        /// Возможно ли выбрать поле "ID объекта обслуживания"
        /// </summary>
        private bool _canServiceObject = true;
        /// <summary>
        /// Возможно ли выбрать поле "Объекта обслуживания"
        /// </summary>
        private bool _canServiceObjectName = true;
        /// <summary>
        /// Возможно ли выбрать поле "Родительская заявка"
        /// </summary>
        private bool _canParentTask = true;
        /// <summary>
        /// Все пользовательские поля
        /// </summary>
        private readonly ObservableCollection<Checkable<CustomField>> _allCustomFields;
        /// <summary>
        /// Найденные пользовательские поля
        /// </summary>
        private readonly ReactiveUI.ObservableAsPropertyHelper<IEnumerable<Checkable<CustomField>>> _searchCustomFields;
        /// <summary>
        /// Пользовательские поля для поиска
        /// </summary>
        private string _searchCustomField;
        /// <summary>
        /// Выделены ли все пользовательские поля
        /// </summary>
        private bool? _selectAllCustomFields = true;
        /// <summary>
        /// Простой вывод
        /// </summary>
        private readonly bool _forScheduleExport;

        /// <summary>
        /// Every built-in field starts selected, so an export with no saved config includes all of
        /// them. When forScheduleExport is true only ShowControl changes.
        /// </summary>
        public ExportFieldsM(IEnumerable<CustomField> customFields, bool forScheduleExport = false)
        {
            _forScheduleExport = forScheduleExport;

            _allCustomFields = new ObservableCollection<Checkable<CustomField>>();

            customFields
                .ToList()
                .ForEach(w =>
                {
                    // File and composite custom fields never enter AllCustomFields, so they cannot
                    // be selected, searched or written to a config.
                    if (w.Format == "file" || w.Format == "composite")
                        return;

                    // Each item is checked at first. Its callback refreshes CheckedCount and sends
                    // null to SelectAllCustomFields, which turns null into true, false or partial
                    // from the current counts.
                    AllCustomFields.Add(new Checkable<CustomField>(w, true, obj =>
                    {
                        this.RaisePropertyChanged(nameof(CheckedCount));

                        // Null does not change any check box. It asks the setter to work out the
                        // tri-state value again.
                        SelectAllCustomFields = null;
                    }));
                });

            // The search only runs after typing has paused for 500 ms, and results are applied on
            // the UI thread. No initial value is passed to ToProperty, so CustomFields is null
            // until the first throttled value arrives.
            _searchCustomFields =
                this.WhenAnyValue(x => x.SearchCustomField)
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Select(filter => filter?.Trim())
                .Select(Find)
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .ToProperty(this, nameof(CustomFields), scheduler: null);
        }

        // Отображать ли контрол на UI
        public bool ShowControl => !_forScheduleExport;

        /// <summary>
        /// Возможно ли выбрать поле "Тема"
        /// </summary>
        private bool _canTitle = true;
        /// <summary>
        /// Возможно ли выбрать поле "Тема"
        /// </summary>
        public bool CanTitle
        {
            get { return _canTitle; }
            set { OnPropertyChanged(ref _canTitle, value, () => CanTitle); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Вид работ"
        /// </summary>
        private bool _canWorkType = true;
        /// <summary>
        /// Возможно ли выбрать поле "Вид работ"
        /// </summary>
        public bool CanWorkType
        {
            get { return _canWorkType; }
            set { OnPropertyChanged(ref _canWorkType, value, () => CanWorkType); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "ID"
        /// </summary>
        private bool _canId = true;
        /// <summary>
        /// Возможно ли выбрать поле "ID"
        /// </summary>
        public bool CanId
        {
            get { return _canId; }
            set { OnPropertyChanged(ref _canId, value, () => CanId); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Приоритет"
        /// </summary>
        private bool _canPriority = true;
        /// <summary>
        /// Возможно ли выбрать поле "Приоритет"
        /// </summary>
        public bool CanPriority
        {
            get { return _canPriority; }
            set { OnPropertyChanged(ref _canPriority, value, () => CanPriority); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Дата создания"
        /// </summary>
        public bool CanCreateDate 
        {
            get { return _canCreateDate; }
            set { OnPropertyChanged(ref _canCreateDate, value, () => CanCreateDate); }
        }
       
        /// <summary>
        /// Возможно ли выбрать поле "Дата обновления"
        /// </summary>
        public bool CanUpdateDate 
        {
            get { return _canUpdateDate; }
            set { OnPropertyChanged(ref _canUpdateDate, value, () => CanUpdateDate); }
        }
        
        /// <summary>
        /// Возможно ли выбрать поле "Крайний срок"
        /// </summary>
        public bool CanDeadline 
        {
            get { return _canDeadline; }
            set { OnPropertyChanged(ref _canDeadline, value, () => CanDeadline); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Клиент"
        /// </summary>
        public bool CanText 
        {   
            get { return _canText; }
            set { OnPropertyChanged(ref _canText, value, () => CanText); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Район"
        /// </summary>
        public bool CanStadium 
        {
            get { return _canStadium; }
            set { OnPropertyChanged(ref _canStadium, value, () => CanStadium); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Стадия"
        /// </summary>
        public bool CanStage 
        {
            get { return _canStage; }
            set { OnPropertyChanged(ref _canStage, value, () => CanStage); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Организация создателя"
        /// </summary>
        public bool CanCreaterOrg 
        {
            get { return _canCreaterOrg; }
            set { OnPropertyChanged(ref _canCreaterOrg, value, () => CanCreaterOrg); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Назначенная организация"
        /// </summary>
        public bool CanAssignedOrg 
        {
            get { return _canAssignedOrg; }
            set { OnPropertyChanged(ref _canAssignedOrg, value, () => CanAssignedOrg); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Исполнитель"
        /// </summary>
        public bool CanPerformer 
        {
            get { return _canPerformer; }
            set { OnPropertyChanged(ref _canPerformer, value, () => CanPerformer); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Создатель"
        /// </summary>
        public bool CanCreater 
        {
            get { return _canCreater; }
            set { OnPropertyChanged(ref _canCreater, value, () => CanCreater); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Координаты"
        /// </summary>
        public bool CanCoordinates 
        {
            get { return _canCoordinates; }
            set { OnPropertyChanged(ref _canCoordinates, value, () => CanCoordinates); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Фото"
        /// </summary>
        public bool CanPhotoCount 
        {
            get { return _canPhotoCount; }
            set { OnPropertyChanged(ref _canPhotoCount, value, () => CanPhotoCount); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "ID слоя объекта обслуживания"
        /// </summary>
        public bool CanServiceObjectLayerId 
        {
            get { return _canServiceObjectLayerId; }
            set { OnPropertyChanged(ref _canServiceObjectLayerId, value, () => CanServiceObjectLayerId); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Слоя объекта обслуживания"
        /// </summary>
        public bool CanServiceObjectLayerName 
        {
            get { return _canServiceObjectLayerName; }
            set { OnPropertyChanged(ref _canServiceObjectLayerName, value, () => CanServiceObjectLayerName); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "ID объекта обслуживания"
        /// </summary>
        public bool CanServiceObject 
        {
            get { return _canServiceObject; }
            set { OnPropertyChanged(ref _canServiceObject, value, () => CanServiceObject); }
        }

        /// <summary>
        /// Возможно ли выберать поле "Объекта обслуживания"
        /// </summary>
        public bool CanServiceObjectName 
        {
            get { return _canServiceObjectName; }
            set { OnPropertyChanged(ref _canServiceObjectName, value, () => CanServiceObjectName); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Родительская задача"
        /// </summary>
        public bool CanParentTask 
        {
            get { return _canParentTask; }
            set { OnPropertyChanged(ref _canParentTask, value, () => CanParentTask); }
        }

        /// <summary>
        /// Возможно ли выбрать поле "Договор"
        /// </summary>
        private bool _canContract = true;
        /// <summary>
        /// Возможно ли выбрать поле "Договор"
        /// </summary>
        public bool CanContract
        {
            get { return _canContract; }
            set { OnPropertyChanged(ref _canContract, value, () => CanContract); }
        }

        /// <summary>
        /// Выбранные пользовательские поля
        /// </summary>
        public IEnumerable<Checkable<CustomField>> CustomFields => _searchCustomFields.Value;

        /// <summary>
        /// Пользовательские поля для поиска
        /// </summary>
        public string SearchCustomField
        {
            get { return _searchCustomField; }
            set { OnPropertyChanged(ref _searchCustomField, value, () => SearchCustomField); }
        }

        /// <summary>
        /// Выгружать ли не пустые пользовательские поля
        /// </summary>
        private bool _exportNonEmptyFields;
        /// <summary>
        /// Выгружать ли не пустые пользовательские поля
        /// </summary>
        public bool ExportNonEmptyFields
        {
            get { return _exportNonEmptyFields; }
            set { OnPropertyChanged(ref _exportNonEmptyFields, value, () => ExportNonEmptyFields); }
        }

        /// <summary>
        /// Выделены ли все пользовательские поля
        /// </summary>
        public bool? SelectAllCustomFields
        {
            get { return _selectAllCustomFields; }
            set
            {
                // A true or false value checks or unchecks every field, including those hidden by
                // the current search. If an item callback fires during this loop, it sets this
                // property again. The outer assignment below runs last, so its value is the one
                // kept.
                if (value != null)
                {
                    foreach (var checkable in AllCustomFields)
                        checkable.IsChecked = value.Value;
                }
                else
                {
                    // Null is resolved from the counts. For example, 5 of 5 checked gives true, 0
                    // of 5 gives false and 3 of 5 stays null. With no custom fields at all, both
                    // checks match and false wins because it is tested second.
                    if (AllCustomFieldsCount == CheckedCount)
                        value = true;

                    if (CheckedCount == 0)
                        value = false;
                }

                // ShowControl and the search text are not part of this state.
                OnPropertyChanged(ref _selectAllCustomFields, value, () => SelectAllCustomFields);
            }
        }

        /// <summary>
        /// Количество пользовательских полей
        /// </summary>
        public int AllCustomFieldsCount => AllCustomFields.Count;
        /// <summary>
        /// Количество выделенных пользовательских полей
        /// </summary>
        public int CheckedCount => AllCustomFields.Count(w => w.IsChecked);
        /// <summary>
        /// Все пользовательские поля
        /// </summary>
        public ObservableCollection<Checkable<CustomField>> AllCustomFields => _allCustomFields;

        /// <summary>
        /// Обновить значения полей
        /// </summary>
        /// <param name="config">Конфиг</param>
        public void UpdateFields(ExcelFieldsConfig config)
        {
            // A missing config leaves the current selection unchanged.
            if (config == null)
                return;

            // Every flag that GetConfig writes is restored here, so a saved config and a loaded
            // config hold the same selection.
            CanCreateDate = config.CanCreateDate;
            CanUpdateDate = config.CanUpdateDate;
            CanDeadline = config.CanDeadline;
            CanText = config.CanText;
            CanStadium = config.CanStadium;
            CanStage = config.CanStage;
            CanCreaterOrg = config.CanCreaterOrg;
            CanAssignedOrg = config.CanAssignedOrg;
            CanPerformer = config.CanPerformer;
            CanCreater = config.CanCreater;
            CanCoordinates = config.CanCoordinates;
            CanPhotoCount = config.CanPhotoCount;
            CanServiceObjectLayerId = config.CanServiceObjectLayerId;
            CanServiceObjectLayerName = config.CanServiceObjectLayerName;
            CanServiceObject = config.CanServiceObject;
            CanServiceObjectName = config.CanServiceObjectName;
            CanParentTask = config.CanParentTask;
            CanContract = config.CanContract;
            CanTitle = config.CanTitle;
            CanWorkType = config.CanWorkType;
            CanId = config.CanId;
            CanPriority = config.CanPriority;
            ExportNonEmptyFields = config.ExportNonEmptyFields;

            // A field is checked only if its Id is listed in the config. Ids in the config that
            // match no current field are ignored, and fields added since the config was saved
            // start unchecked.
            foreach (var customField in AllCustomFields)
            {
                if (config.CustomFields.Any(w => w == customField.Data.Id))
                {
                    customField.IsChecked = true;
                    continue;
                }

                customField.IsChecked = false;
            }
            // ExportNonEmptyFields is raised a second time even when its value is unchanged.
            this.RaisePropertyChanged(nameof(ExportNonEmptyFields));
        }

        /// <summary>
        /// Получить конфиг
        /// </summary>
        /// <returns></returns>
        public ExcelFieldsConfig GetConfig()
        {
            // This is the counterpart of UpdateFields. Custom fields are stored by Id only, taken
            // from all fields whatever the search currently shows.
            return new ExcelFieldsConfig
            {
                CanCreateDate = CanCreateDate,
                CanUpdateDate = CanUpdateDate,
                CanDeadline = CanDeadline,
                CanText = CanText,
                CanStadium = CanStadium,
                CanStage = CanStage,
                CanCreaterOrg = CanCreaterOrg,
                CanAssignedOrg = CanAssignedOrg,
                CanPerformer = CanPerformer,
                CanCreater = CanCreater,
                CanCoordinates = CanCoordinates,
                CanPhotoCount = CanPhotoCount,
                CanServiceObjectLayerId = CanServiceObjectLayerId,
                CanServiceObjectLayerName = CanServiceObjectLayerName,
                CanServiceObject = CanServiceObject,
                CanServiceObjectName = CanServiceObjectName,
                CanParentTask = CanParentTask,
                ExportNonEmptyFields = ExportNonEmptyFields,
                CanTitle = CanTitle,
                CanWorkType = CanWorkType,
                CanId = CanId,
                CanPriority = CanPriority,
                CanContract = CanContract,
                CustomFields = AllCustomFields
                    .Where(w => w.IsChecked)
                    .Select(w => w.Data.Id)
                    .ToList()
            };
        }

        /// <summary>
        /// Поиск подходящих полей
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <returns>Подходящие поля</returns>
        private IEnumerable<Checkable<CustomField>> Find(string filter)
        {
            // An empty or whitespace filter returns the live full collection, not a copy.
            if (string.IsNullOrWhiteSpace(filter))
                return AllCustomFields;

            // The match is a case-insensitive substring test on the name. The Where is deferred,
            // so check-state changes show up each time the result is enumerated.
            return AllCustomFields.Where(w => w.Data.Name.ToLower().Contains(filter.ToLower()));
        }
    }
}
