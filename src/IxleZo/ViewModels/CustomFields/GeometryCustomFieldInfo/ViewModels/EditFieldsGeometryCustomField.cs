/*
 * Backs the view that switches a geometry custom field from viewing to editing. Its command sets
 * the edit flag on the shared field model and then closes the hosting window with the result true,
 * so whoever opened the dialog can read both the flag and the close result.
 */
using Avalonia.Controls;
using IxleZo.Models.CustomFields;
using IxleZo.Models.TaskModels.CustomFields;
using ReactiveUI;
using Splat;
using System.Reactive;

namespace IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.ViewModels
{
    /// <summary>
    /// Модель отображающая кастомное поле с геометрией, доступно редактирование
    /// </summary>
    class EditFieldsGeometryCustomField
    {
        /// <summary>
        /// Модель кастомного поля с геометрией
        /// </summary>
        private readonly GeometryCustomFieldValueM _fieldValue;

        private ReactiveCommand<Window, Unit> _editGeometryFieldsCmd;
        public EditFieldsGeometryCustomField(GeometryCustomFieldValueM fieldValue) =>
            _fieldValue = fieldValue;

        /// <summary>
        /// This is null when the wrapped value is not a GeometryCustomField, because the as-cast
        /// yields null instead of throwing.
        /// </summary>
        public GeometryCustomField CustomFieldValueM => _fieldValue.Value as GeometryCustomField;

        public ReactiveCommand<Window, Unit> EditGeometryFieldsCmd =>
            _editGeometryFieldsCmd ??= ReactiveCommand.Create<Window>(EditGeometryFields);

        /// <summary>
        /// Переход на редактирование геометрии 
        /// </summary>
        /// <param name="window">Окно в котором отображается информация о кастомных полях </param>
        private void EditGeometryFields(Window window)
        {
            _fieldValue.HasGeomChange = true;
            window.Close(true);
        }
    }
}
