namespace DesktopCoreLib.Models.Enums
{
    /// <summary>
    /// Тип операции оператора для фильтра по дополнительным полям
    /// </summary>
    public enum CustomFieldFilterTypeOperationE
    {
        /// <summary>
        /// Содержит
        /// </summary>
        Contains = 1,

        /// <summary>
        /// Начинается с
        /// </summary>
        StartWith,

        /// <summary>
        /// Заканчивается на
        /// </summary>
        EndsWith,

        /// <summary>
        /// Равно строке
        /// </summary>
        EqualString,

        /// <summary>
        /// Равно
        /// </summary>
        Equal,

        /// <summary>
        /// Не равно
        /// </summary>
        NotEqual,

        /// <summary>
        /// Меньше
        /// </summary>
        Less,

        /// <summary>
        /// Больше
        /// </summary>
        More,

        /// <summary>
        /// Меньше или равно
        /// </summary>
        LessOrEqual,

        /// <summary>
        /// Больше или равно
        /// </summary>
        MoreOrEqual,

        /// <summary>
        /// Пусто
        /// </summary>
        Empty,

        /// <summary>
        /// Не пусто
        /// </summary>
        NotEmpty,

        /// <summary>
        /// Не содержит
        /// </summary>
        NotLike,

        Like = Contains,
        Start = StartWith,
        End = EndsWith,
        Durability = NotEmpty
    }
}
