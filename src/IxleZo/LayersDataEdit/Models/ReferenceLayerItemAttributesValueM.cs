/*
 * Narrows the single-choice list value so a stored entry only selects among the choices already
 * offered. ConvertValue returns the item in Items whose Id matches RefValue, or null when none
 * matches, without adding anything; empty input or bad JSON gives an empty string.
 */
using System;
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Services.LayersDataServices.Models;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace IxleZo.LayersDataEdit.Models
{
    internal class ReferenceLayerItemAttributesValueM : ComboBoxLayerItemAttributesValueM
    {
        public ReferenceLayerItemAttributesValueM(LayerField layerField, IEnumerable<ListItemValueM> items, Action hasChange) : base(layerField, items, hasChange)
        {

        }

        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || String.IsNullOrEmpty(value.ToString())) return "";

                LayerDictionaryValue v = JsonConvert.DeserializeObject<LayerDictionaryValue>(value.ToString());
                return Items.FirstOrDefault(w => w.Id == v.RefValue);
            }
            catch
            {
                return "";
            }
        }
    }
}
