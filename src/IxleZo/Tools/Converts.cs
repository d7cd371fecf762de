/*
 * Converts loosely typed values to a requested type. To<T> never throws and falls back to the
 * type's default, while TryTo<T> reports cast failures with false. The Type-based overloads reach
 * the generic methods through reflection, for callers that know the target type only at run time.
 */
using System;
using System.Reflection;

namespace IxleZo.Tools;

/// <summary>
/// Преобразование данных
/// </summary>
static class Converts
{
    /// <summary>
    /// Преобразование
    /// </summary>
    /// <typeparam name="T">Тип в который преобразуем</typeparam>
    /// <param name="value">Значение которое преобразуем</param>
    /// <returns></returns>
    public static T To<T>(object value)
    {
        var type = typeof(T);
        // An empty string counts as missing for every target except string, so To<int>("") returns
        // 0 and To<int?>("") returns null.
        if (value is string && string.IsNullOrEmpty((string)value) && type != typeof(string))
            value = null;
        // если значения нет, то возвращаем значение по умолчанию
        if (value == null || value == DBNull.Value)
            return default;
        // если приведение не требуется, то возвращаем в исходном виде
        if (value is T)
            return (T)value;
        try
        {
            // Enums are built from their underlying numeric value, so 2 becomes the member whose
            // value is 2. A value that Enum.ToObject rejects, such as a string, lands in the catch
            // and yields default.
            if (!type.IsGenericType && type.IsEnum)
            {
                return (T)Enum.ToObject(type, value);
            }
            // если тип является обобщённым
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                // Nullable targets are converted to their underlying type, so To<int?>("5") yields
                // 5 through Convert.ChangeType to int.
                type = Nullable.GetUnderlyingType(type);
            }
            return (T)Convert.ChangeType(value, type);
        }
        catch (Exception)
        {
            // Any failure, such as converting "abc" to int, returns default instead of throwing.
            return default(T);
        }
    }

    /// <summary>
    /// Преобразование 
    /// </summary>
    /// <typeparam name="T">Тип в который преобразуем</typeparam>
    /// <param name="value">Значение которое преобразуем</param>
    /// <param name="result">Результат преобразования</param>
    /// <returns>Признак удачного разбора</returns>
    public static bool TryTo<T>(object value, out T result)
    {
        var type = typeof(T);
        // Null or DBNull leaves result at default and still returns true. Empty strings are not
        // treated as missing here, unlike in To<T>.
        result = default;
        // если значение не нулёвое, то продолжаем
        if (value != null && value != DBNull.Value)
        {
            // если приведение не требуется, то возвращаем в исходном виде
            if (value is T)
            {
                result = (T)value;
            }
            else
            {
                try
                {
                    if (!type.IsGenericType && type.IsEnum)
                    {
                        result = (T)Enum.ToObject(type, value);
                    }
                    else
                    {
                        // если тип является обобщённым
                        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            type = Nullable.GetUnderlyingType(type);
                        }
                        result = (T)Convert.ChangeType(value, type);
                    }
                }
                catch (InvalidCastException)
                {
                    // Only InvalidCastException is mapped to false. Other exceptions from
                    // ChangeType or Enum.ToObject, such as a FormatException for "abc" to int,
                    // reach the caller.
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Преобразует в объект 
    /// </summary>
    /// <param name="value">преобразуемый объект</param>
    /// <param name="type">тип в который преобразуем</param>
    /// <returns></returns>
    public static object To(object value, Type type)
    {
        // Finds the one public To overload that takes a single object parameter, which is the
        // generic one, and closes it over type. The result comes back boxed, so To("5",
        // typeof(int)) returns 5 as an object.
        return typeof(Converts).GetMethod("To", new[] { typeof(object) }).MakeGenericMethod(type)
                                                              .Invoke(null, new object[] { value });
    }

    /// <summary>
    /// Возвращает значение по умолчанию
    /// </summary>
    /// <param name="type">тип</param>
    /// <returns></returns>
    public static object GetDefault(this Type type)
    {
        // NonPublic limits the lookup to the private generic GetDefault<T>, keeping it apart from
        // this public method of the same name. Making that method public would make the lookup
        // find two candidates.
        var method = typeof(Converts).GetMethod(nameof(GetDefault), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);
        var args = new Type[0];
        return method.Invoke(null, args);
    }

    /// <summary>
    /// Возвращает значение по умолчанию
    /// </summary>
    /// <typeparam name="T">тип</typeparam>
    /// <returns></returns>
    private static T GetDefault<T>() => default(T);
}
