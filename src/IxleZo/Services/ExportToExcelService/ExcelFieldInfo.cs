/*
 * Describes one column of an Excel export: its header name, sort order, whether it is required,
 * and example values keyed by example type. ToString returns the name.
 */
using System.Collections.Generic;

namespace IxleZo.Services.ExportToExcelService {
    internal class ExcelFieldInfo {

        public ExcelFieldInfo(string name, int order, bool isRequired = false) {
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
