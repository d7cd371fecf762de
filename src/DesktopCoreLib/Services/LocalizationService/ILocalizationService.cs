/*
 * Turns resource names into localized strings through an indexer or methods. It accepts format
 * arguments and enum values, and reports the current language.
 */
using System;

namespace DesktopCoreLib.Services.LocalizationService
{
    public interface ILocalizationService
    {
        String this[String reourceName] { get; }

        string Loc(String resourceName);

        string Localize(String resourceName);

        string Localize(String resourceName, params Object[] args);

        String LocalizeEnum(Object enumValue);

        string GetLang();
    }
}
