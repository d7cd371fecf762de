/*
 * Resolves resource keys to display text from XML language files, with fallbacks. All lookup state
 * is static, so each new instance reloads the files into shared dictionaries and changes what
 * every instance, including Current, returns. Localize tries the current UI culture file first,
 * then the fallback-language file, then an optional dictionary supplied once through
 * SetResourseLocalizationValues, and finally returns the key itself. Loc, the indexer, the format
 * overload and LocalizeEnum all go through that one lookup.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Globalization;
using System.IO;
using DesktopCoreLib.Services.LocalizationService.Models;

namespace DesktopCoreLib.Services.LocalizationService
{
    public class LocalizationService : ILocalizationService
    {
        /// <summary>
        /// Fallback language. It is static and each constructor overwrites it, so Current uses the
        /// value of the most recently constructed instance, or "en" if none was built yet.
        /// </summary>
        private static string _backLang = "en";
        private static ILocalizationService _current;
        /// <summary>
        /// Optional key-to-text map. It is consulted only after both language files miss.
        /// </summary>
        private static Dictionary<string, string> _resourseLocalizationValues;
        static Dictionary<string, Data> _data;
        static Dictionary<string, Data> _dataBackLang;
        static CultureInfo _culture;

        /// <summary>
        /// Created lazily on first access. Constructing it also replaces the static dictionaries
        /// used by every other instance.
        /// </summary>
        public static ILocalizationService Current => _current ?? (_current = new LocalizationService(_backLang));

        public static void SetResourseLocalizationValues(Dictionary<string, string> resourseLocalizationValues)
        {
            // Only the first non-null dictionary is kept and later calls are ignored. Passing null
            // leaves the slot open for a later call.
            if (_resourseLocalizationValues == null)
            {
                _resourseLocalizationValues = resourseLocalizationValues;
            }
        }

        public LocalizationService(string defaultLang = "en")
        {
            _backLang = defaultLang;
            // Uses DefaultThreadCurrentUICulture when it is set, otherwise the UI culture of the
            // calling thread.
            _culture = CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;
            Console.WriteLine("CurrentUICulture: " + _culture.TwoLetterISOLanguageName);

            // Paths are relative to the working directory. For example, culture ru-RU with
            // fallback "en" gives ./Localization/ru.lang and ./Localization/en.lang. When both
            // languages match, the same file is loaded twice.
            string currentLangFile = "./Localization/" + _culture.TwoLetterISOLanguageName + ".lang";
            string backLangFile = "./Localization/" + _backLang + ".lang";
            _data = GetResources(currentLangFile);
            _dataBackLang = GetResources(backLangFile);
        }

        //
        // Summary:
        //     Возвращает локализованный текст по ресурсу.
        //
        // Parameters:
        //   resourceName:
        //     Ресурс для локализации/перевода.
        //
        // Returns:
        //     Локализованный текст или реосурс если перевод не найден.
        public string Loc(string resourceName)
        {
            return Localize(resourceName);
        }

        //
        // Summary:
        //     Возвращает локализованный текст по ресурсу.
        //
        // Parameters:
        //   resourceName:
        //     Ресурс для локализации/перевода.
        //
        // Returns:
        //     Локализованный текст или реосурс если перевод не найден.
        public string Localize(string resourceName)
        {
            try
            {
                // Whitespace-only values count as missing, so an empty translation falls through
                // to the next source.
                if (_data.TryGetValue(resourceName, out var resource)
                    && resource != null
                    && !string.IsNullOrWhiteSpace(resource.Value))
                {
                    return resource.Value;
                }
                else if (_dataBackLang.TryGetValue(resourceName, out var backResource)
                         && backResource != null
                         && !string.IsNullOrWhiteSpace(backResource.Value))
                {
                    return backResource.Value;
                }
                else if (_resourseLocalizationValues != null
                         && _resourseLocalizationValues.TryGetValue(resourceName, out string value)
                         && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
                else
                {
                    // The key is returned unchanged. LocalizeEnum relies on this to detect a
                    // missing translation.
                    return resourceName;
                }
            }
            catch
            {
                // For example, a null key makes TryGetValue throw, and the caller gets an empty
                // string instead of an exception.
                return string.Empty;
            }
        }


        //
        // Summary:
        //     Возвращает локализованный текст по ресурсу.
        //
        // Parameters:
        //   resourceName:
        //     Ресурс для локализации/перевода.
        //
        //   args:
        //     Аргументы для форматирования строки в методе string.Format();
        //
        // Returns:
        //     Локализованный текст или реосурс если перевод не найден.
        public string Localize(string resourceName, params object[] args)
        {
            // The resolved text, or the key itself when nothing is found, serves as the format
            // string. Exceptions from string.Format are not caught here.
            return string.Format(Localize(resourceName), args);
        }

        //
        // Summary:
        //     Локализация для перечесления.
        //
        // Parameters:
        //   enumValue:
        //     Значение перечисления.
        //
        // Returns:
        //     Локализованный текст или строка из перечисления если локализация не найдена.
        public string LocalizeEnum(object enumValue)
        {
            if (enumValue == null)
                return string.Empty;

            Type type = enumValue.GetType();

            if (!type.IsEnum)
                return string.Empty;

            string name = Enum.GetName(type, enumValue);
            // For example, Color.Red gives "enum_Color_Red". A value that is not a named member
            // gets a null name, so the key ends in "_".
            string resName = "enum_" + type.Name + "_" + name;

            string localized = Localize(resName);
            // Falls back to the enum's ToString when the lookup returned the key itself or an
            // empty string.
            return string.IsNullOrEmpty(localized) || localized == resName ? enumValue.ToString() : localized;
        }

        //
        // Summary:
        //     Имя языка, который используется для локализации
        //
        // Returns:
        //     Имя языка, который используется для локализации
        public string GetLang()
        {
            // Reports the culture read by the most recent constructor, not the fallback language.
            return _culture.TwoLetterISOLanguageName;
        }

        public string this[string reourceName] => Localize(reourceName);

        /// <summary>
        /// Открытие файла ресурсов и создание объекта с данными ресурсов
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, Data> GetResources(string resourceFile)
        {
            // A missing file yields an empty dictionary, so lookups simply fall through to the
            // next source.
            if (!File.Exists(resourceFile))
                return new Dictionary<string, Data>();

            Dictionary<string, Data> data = new Dictionary<string, Data>();
            using (StreamReader rd = new StreamReader(resourceFile))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Root));
                // Deserialization errors are not caught here and propagate out of the constructor.
                var root = (Root)serializer.Deserialize(rd);

                root.Data.ForEach(x =>
                {
                    try
                    {
                        // For a duplicate name the first entry wins. The empty catch skips any
                        // entry whose insert throws, such as one with a null name.
                        if (data.ContainsKey(x.Name) == false)
                        {
                            data.Add(x.Name, x);
                        }
                    }
                    catch { }
                });
            }

            return data;
        }
    }
}
