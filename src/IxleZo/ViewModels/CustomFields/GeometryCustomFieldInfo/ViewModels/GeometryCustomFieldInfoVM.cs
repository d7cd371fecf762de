/*
 * Presents one geometry custom field in an info window. It serializes the coordinates of point,
 * line, polygon or multi-line values to JSON, formats line length and polygon area for display,
 * and copies text to the system clipboard through the injected service. The same field model is
 * shared with EditFieldsGeometryCustomField, whose command sets the edit flag on it. Load has to
 * run before the view reads Area, otherwise Area is null.
 */
using IxleZo.Models.CustomFields;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.ClipboardService;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using System;
using System.Reactive;

namespace IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.ViewModels
{
    class GeometryCustomFieldInfoVM:ViewModelBase
    {
        /// <summary>
        /// Модель кастомного поля с геометрией
        /// </summary>
        private readonly GeometryCustomFieldValueM _fieldValueM;
        private readonly IClipboardService _clipboardService;
        private ReactiveCommand<string, Unit> _copyToBufferCmd;
        public GeometryCustomFieldInfoVM(GeometryCustomFieldValueM fieldValueM, IClipboardService clipboardService) 
        {
            _fieldValueM = fieldValueM;
            // Wraps the same model instance, so the edit flag set by the nested command is visible
            // to the owner of fieldValueM.
            CustomFieldValueM = new EditFieldsGeometryCustomField(fieldValueM);
            _clipboardService = clipboardService;
        }

        public EditFieldsGeometryCustomField CustomFieldValueM { get; set; }

        /// <summary>
        /// Координаты кастомного поля с геометрией
        /// </summary>
        public object JsonText => GetCoordinate();

        /// <summary>
        /// Растояния
        /// </summary>
        public string Distanse => GetDistance();

        /// <summary>
        /// Площадь
        /// </summary>
        public string Area { get; set; }

        /// <summary>
        /// Загрузка в интерфейс данных из модели кастомного поля с геометрией
        /// </summary>
        public void Load()
        {
            // Only polygon values get an area, and other types leave Area as it was. For example,
            // an Area of 1234.5678 gives "1234.57 m²", and a null Area gives null.
            if (_fieldValueM.Value is GeometryCustomFieldPolygon polygon)
                Area = polygon.Area != null
                    ? $"{Math.Round((double)polygon.Area, 2)} m²"
                    : null;
        }

        /// <summary>
        /// The command parameter passed from the view is the string placed on the clipboard.
        /// </summary>
        public ReactiveCommand<string, Unit> CopyToBufferCmd =>
            _copyToBufferCmd ??= ReactiveCommand.Create<string>(CopyToBuffer);

        /// <summary>
        /// Скопировать строку в буфер обмена операционной системы
        /// </summary>
        /// <param name="text">копируемая строка</param>
        private void CopyToBuffer(string text)
        {
            _clipboardService.SetText(text);
        }

        /// <summary>
        /// Получение координат из модели кастомного поля
        /// </summary>
        /// <returns></returns>
        private string GetCoordinate()
        {
            // If the value matches none of the geometry types, this empty object serializes to
            // "{}". Each check runs in turn, so a value matching several types takes the Points of
            // the last match.
            object coordinates = new object();
            if(_fieldValueM.Value is GeometryCustomFieldPoint point)
            {
                coordinates =point.Points;
            }
            if (_fieldValueM.Value is GeometryCustomFieldLine line)
            {
                coordinates =line.Points;
            }
            if (_fieldValueM.Value is GeometryCustomFieldPolygon polygon)
            {
                coordinates=polygon.Points;
            }
            if (_fieldValueM.Value is GeometryCustomFieldMultiLine multiLine)
            {
                coordinates=multiLine.Points;
            }
            return JsonConvert.SerializeObject(coordinates);
        }

        /// <summary>
        /// Возвращает расстояния из кастомного поля
        /// </summary>
        /// <returns></returns>
        private string GetDistance()
        {
            if (_fieldValueM.Value is GeometryCustomFieldLine line)
            {
                // Distance is multiplied by 1000 and rounded to two decimals, so 1.234567 becomes
                // "1234.57 м.". Values of other types give an empty string.
                double? distance = line.Distance * 1000;

                return $"{Math.Round((double)distance, 2)} м.";
            }
            return string.Empty;
        }
    }
}
