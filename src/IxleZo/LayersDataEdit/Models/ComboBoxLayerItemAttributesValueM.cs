/*
 * Holds a single-choice list field value: the constructor copies the offered choices into Items,
 * ConvertValue turns a stored JSON dictionary entry into one of those choices, and GetValue turns
 * the chosen item back into its Id as text. Empty input or a failed conversion gives an empty
 * string instead of a choice.
 */
using System;
using System.Collections.ObjectModel;
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Services.LayersDataServices.Models;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace IxleZo.LayersDataEdit.Models
{
    internal class ComboBoxLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public ComboBoxLayerItemAttributesValueM(LayerField layerField, IEnumerable<ListItemValueM> items, Action hasChange) : base(layerField, hasChange)
        {
            Items = new ObservableCollection<ListItemValueM>(items);
        }

        public bool CanNullable { get; set; } = true;

        public ObservableCollection<ListItemValueM> Items { get; }

        public override string this[string columnName]
        {
            get
            {
                string result = "";

                return result;
            }
        }

        public override string Error => this["Value"];

        public override string GetValue()
        {
            // Any other Value is cast to ListItemValueM, so it must hold one of the items.
            if (Value == null || String.IsNullOrWhiteSpace(Value.ToString())) return "";

            return ((ListItemValueM)Value).Id.ToString();
        }

        public override object ConvertValue(object value)
        {
            try
            {
                if (value == null || String.IsNullOrEmpty(value.ToString())) return "";

                LayerDictionaryValue v = JsonConvert.DeserializeObject<LayerDictionaryValue>(value.ToString());
                // A stored RefValue missing from Items is added as a new choice so it can still be
                // shown; for example RefValue 7 with no item 7 adds Id 7 with the stored
                // RefValueName and returns that added item.
                ListItemValueM deletedItem = Items.FirstOrDefault(w => w.Id == v.RefValue);
                if (deletedItem == null)
                {
                    Items.Add(new ListItemValueM { Id = v.RefValue, Title = v.RefValueName });
                    return Items.FirstOrDefault(w => w.Id == v.RefValue);
                }

                return deletedItem;
            }
            catch
            {
                return "";
            }
        }
    }
}
