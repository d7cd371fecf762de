/*
 * Describes a spreadsheet column by its name, order and required flag, plus example values keyed
 * by example type; the example dictionary starts empty, and ToString returns only the name.
 */
using System.Collections.Generic;

namespace DesktopCoreLib.Models.Import
{
    public class ExcelFieldInfo
    {
        public ExcelFieldInfo(string name, int order, bool isRequired = false)
        {
            Name = name;
            Order = order;
            IsRequired = isRequired;
            ExampleValues = new Dictionary<ETypeExample, object>();
        }

        public string Name { get; }
        public int Order { get; }

        public bool IsRequired { get; }

        public Dictionary<ETypeExample, object> ExampleValues { get; }

        public override string ToString() => Name;
    }
}
