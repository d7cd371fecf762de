/*
 * Holds a multi-choice list field value whose Value starts as an empty ObservableCollection of
 * chosen items. ConvertValue clears that same collection and refills it from a stored JSON array
 * of dictionary entries, adding any entry missing from Items as a new choice, and GetValue returns
 * the chosen Ids.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Services.LayersDataServices.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IxleZo.LayersDataEdit.Models
{
    internal class MultiComboBoxLayerItemAttributesValueM : LayerItemAttributesValueM
    {
        public MultiComboBoxLayerItemAttributesValueM(LayerField layerField, IEnumerable<ListItemValueM> items, Action hasChange) : base(layerField, hasChange)
        {
            Items = new ObservableCollection<ListItemValueM>(items);
            Value = new ObservableCollection<ListItemValueM>();
        }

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

        public override object GetValue()
        {
            // An empty selection returns null rather than an empty sequence.
            if (Value == null || !((ObservableCollection<ListItemValueM>)Value).Any()) return null;

            // The Select is lazy, so the Ids reflect the collection at the time they are
            // enumerated.
            return ((ObservableCollection<ListItemValueM>)Value).Select(w => w.Id);
        }

        public override object ConvertValue(object value)
        {
            try
            {
                ObservableCollection<ListItemValueM> val = (ObservableCollection<ListItemValueM>)Value;
                // The same instance stays in Value and is emptied first, so empty input leaves an
                // empty selection.
                val.Clear();
                if (value == null || String.IsNullOrEmpty(value.ToString())) return Value;

                IEnumerable<LayerDictionaryValue> v = JsonConvert.DeserializeObject<IEnumerable<LayerDictionaryValue>>(value.ToString());
                if (v != null && v.Any())
                    foreach (LayerDictionaryValue item in v)
                    {
                        // For entries with RefValue 3 and 9 where only 3 is in Items, 9 is added
                        // to Items with its RefValueName and both end up selected in that order.
                        ListItemValueM deletedItem = Items.FirstOrDefault(w => w.Id == item.RefValue);
                        if (deletedItem == null)
                        {
                            Items.Add(new ListItemValueM { Id = item.RefValue, Title = item.RefValueName });
                            val.Add(Items.FirstOrDefault(w => w.Id == item.RefValue));
                        }
                        else
                            val.Add(deletedItem);
                    }

                return val;
            }
            catch
            {
                // The collection may be left cleared or partly filled at this point.
                return null;
            }
        }
    }
}
