/*
 * XML-serialization model for an import element in the XML Schema namespace, holding its namespace
 * attribute.
 */
using System.Xml.Serialization;

namespace DesktopCoreLib.Services.LocalizationService.Models
{
    [XmlRoot(ElementName = "import", Namespace = "http://www.w3.org/2001/XMLSchema")]
    public class Import
    {
        [XmlAttribute(AttributeName = "namespace")]
        public string Namespace { get; set; }
    }
}
