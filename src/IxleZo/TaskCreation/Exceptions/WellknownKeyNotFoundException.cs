using System.Collections.Generic;

namespace IxleZo.Exceptions
{
    /// <summary>
    /// A field that the service-object settings name is missing from the layer object; Key names it.
    /// </summary>
    public class WellknownKeyNotFoundException : KeyNotFoundException
    {
        public WellknownKeyNotFoundException(string key) : base(key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
