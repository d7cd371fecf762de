/*
 * Describes a layer filter operator by its system and display names and by the flags NeedLowwer,
 * NeedValue and ListValue.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DesktopCoreLib.Models.Layers
{
    public class FilterOperator
    {
        public string OperatorSys { set; get; }
        public string OperatorName { set; get; }
        public bool NeedLowwer { set; get; }
        public bool NeedValue { set; get; }
        public bool ListValue { set; get; }
    }
}
