namespace DesktopCoreLib.Models.Import
{
    /// <summary>
    /// Тип содержимого 
    /// </summary>
    public enum ETypeValueContent
    {
        /// <summary>
        /// Формат 1(без NULL значений)
        /// </summary>
        Varint1,
        /// <summary>
        /// Формат 2 (с NULL значениями)
        /// </summary>
        Varint2,
        /// <summary>
        /// NULL значения
        /// </summary>
        NullValue,

        // The names the export template service uses for the same variants.
        Correct = Varint1,
        Required = Varint2,
        Empty = NullValue
    }
}
