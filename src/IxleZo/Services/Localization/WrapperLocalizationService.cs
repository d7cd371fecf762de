/*
 * Loads the application's string resources for the current UI culture once per process and hands
 * them to the shared LocalizationService. The loaded values sit in a static field, so later
 * instances skip loading even if the UI culture has changed since.
 */
using DesktopCoreLib.Services.LocalizationService;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace IxleZo.Services.Localization
{
    public class WrapperLocalizationService
    {
        private static Dictionary<string, string> _dics;
        public WrapperLocalizationService()
        {
            if (_dics == null)
            {
                ResourceSet resourceSet = Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, false, true);

                Dictionary<string, string> dics = new();

                // Only entries whose key and value are both strings are kept; for a duplicate key
                // the first entry wins.
                foreach (DictionaryEntry item in resourceSet.Cast<DictionaryEntry>().Where(w => w.Key is string && w.Value is string))
                {
                    if (!dics.ContainsKey(item.Key.ToString()))
                    {
                        dics.Add(item.Key.ToString(), item.Value.ToString());
                    }
                    
                }
                LocalizationService.SetResourseLocalizationValues(dics);

                _dics = dics;
            }            
        }
        
        /// <summary>
        /// Lookups go through LocalizationService.Current, not the cached dictionary.
        /// </summary>
        public string this[string reourceName] => LocalizationService.Current[reourceName];
    }
}
