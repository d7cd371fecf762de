using System.Collections.Generic;
using System.Xml.Serialization;

namespace DesktopCoreLib.Services.LocalizationService.Models
{
    /// <summary>
    /// A .lang file: resx-style XML, a root element holding one data element per resource.
    /// </summary>
    [XmlRoot(ElementName = "root")]
    public class Root
    {
        [XmlElement(ElementName = "data")]
        public List<Data> Data { get; set; }
    }

    /// <summary>
    /// One resource: &lt;data name="Key"&gt;&lt;value&gt;Text&lt;/value&gt;&lt;/data&gt;.
    /// </summary>
    public class Data
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "value")]
        public string Value { get; set; }
    }
}
