namespace IxleZo.Controls.FoundLayerObjectsMap.Models;

/// <summary>
/// Поле объекта
/// </summary>
internal struct MapObjectField
{
    /// <summary>
    /// Holds display text only: the field title and its already formatted value.
    /// </summary>
    public MapObjectField(string key, string value)
    {
        Key = key;
        Value = value;
    }

    /// <summary>
    /// Подпись поля
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// Значение
    /// </summary>
    public string Value { get; set; }
}
