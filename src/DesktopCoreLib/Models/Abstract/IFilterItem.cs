using DesktopCoreLib.Models.Enums;

namespace DesktopCoreLib.Models.Abstract
{
    public interface IFilterItem
    {
        /// <summary>
        /// Уникальный идентификатор у каждого из фильтров
        /// Если фильтр стадии - то это Id стадии
        /// Если фильтр исполнителя - то это Id пользователя
        /// </summary>
        int ID { get; set; }

        /// <summary>
        /// Имя фильтра
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Значения состояния фильтра
        /// null - неопределен
        /// false - не выбран
        /// true - выбран
        /// </summary>
        bool? IsChecked { get; set; }

        /// <summary>
        /// Тип фильтра
        /// </summary>
        EFilterType TypeFilter { get; set; }

        /// <summary>
        /// Данные фильра (например для толбика даты здесь будет DateTime?)
        /// </summary>
        object Data { get; set; }

        /// <summary>
        /// Количество задач удовлетворяющих всем остальным фильтрам
        /// </summary>
        int Count { get; set; }
    }
}
