using System.ComponentModel;
using DesktopCoreLib.Services.LocalizationService;

namespace DesktopCoreLib.Services.LocalizationService
{
    /// <summary>
    ///  See https://stackoverflow.com/questions/2304/is-enum-localisation-possible-in-net
    ///  Localazation for enum
    ///  [LocalizedDescription("OV_Occupation_Physician")]
    ///   Physician
    ///  [LocalizedDescription("OV_Occupation_Nurse_Practitioner")]
    ///   Nurse Practitioner
    ///  [LocalizedDescription("OV_Occupation_Registered_Nurse")]
    ///   Registered Nurse
    ///  [LocalizedDescription("OV_Occupation_Licensed_Practical_Nurse")]
    ///   Licensed Practical Nurse
    /// </summary>
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private static string Localize(string key)
        {
            return LocalizationService.Current[key];
        }

        public LocalizedDescriptionAttribute(string key) : base(Localize(key)) { }
    }
}
