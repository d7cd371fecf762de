/*
 * Holds editable symbol settings for a map layer (shape, fill colour, size, opacity, stroke colour
 * and width) and turns them into a style. Each setter goes through the base class's
 * OnPropertyChanged, so bound controls can edit the values and see changes. GetLayerStyle reads
 * the current values and writes a style text block whose form depends on the geometry type. ToHex
 * and GetOpasity format the colours and the opacity for that text.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using Avalonia.Media;
using IxleZo.Tools;
using IxleZo.ViewModels;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleZo.LayersDataEdit.Models
{
    internal class LayerStyleM : ViewModelBase
    {
        private readonly IEnumerable<string> _forms;
        private string _selectedForm;
        private Color _background;
        private int _size;
        private int _opacity;
        private Color _stroke;
        private int _width;

        public LayerStyleM()
        {
            // Shape names offered for point symbols; the first one becomes the default selection.
            _forms = new List<string>() { "Circle", "Тriangle", "Square" };

            // Defaults are set through the properties, not the fields, so change notifications are
            // raised for each one.
            Size = 7;
            Opacity = 100;
            Width = 1;

            SelectedForm = Forms.FirstOrDefault();
            Background = Color.FromRgb(0, 0, 255);
            Stroke = Color.FromRgb(0, 0, 0);
            // Forms has no setter, so its change notification has to be raised here.
            this.RaisePropertyChanged(nameof(Forms));
        }
        public string SelectedForm { get => _selectedForm; set => OnPropertyChanged(ref _selectedForm, value, () => SelectedForm); }
        public IEnumerable<string> Forms { get => _forms; }
        public Color Background { get => _background; set => OnPropertyChanged(ref _background, value, () => Background); }
        public int Size { get => _size; set => OnPropertyChanged(ref _size, value, () => Size); }
        public int Opacity { get => _opacity; set => OnPropertyChanged(ref _opacity, value, () => Opacity); }
        public Color Stroke { get => _stroke; set => OnPropertyChanged(ref _stroke, value, () => Stroke); }
        public int Width { get => _width; set => OnPropertyChanged(ref _width, value, () => Width); }

        /// <summary>
        /// Polygon and Line get their own templates; any other geometry type falls through to the
        /// point-marker template. The match is exact and case-sensitive, and a null geomType
        /// throws.
        /// </summary>
        public Styles GetLayerStyle(string geomType)
        {
            if (geomType.Equals("Polygon"))
                return new Styles()
                {
                    IsBase = false,
                    IsSymple = true,
                    Style =
                $"*{{\n" +
                $"    fill:{ToHex(Background)};\n" +
                $"    fill-opacity:{GetOpasity()};\n" +
                $"    stroke:{ToHex(Stroke)};\n" +
                $"    stroke-width:{Width};\n" +
                $"}}"
                };

            // Stroke colours pair with widths in order: Stroke is drawn at Width * 2 + Size and
            // Background at Size on top of it. With Width 1 and Size 7 the widths are "9, 7",
            // leaving a Stroke-coloured edge around a Background-coloured centre.
            if (geomType.Equals("Line"))
                return new Styles()
                {
                    IsBase = false,
                    IsSymple = true,
                    Style =
                $"*{{\n" +
                $"    stroke:{ToHex(Stroke)}, {ToHex(Background)};\n" +
                $"    stroke-width:{Width * 2 + Size}, {Size};\n" +
                $"    fill-opacity:{GetOpasity()};\n" +
                $"    stroke-linecap:round;\n" +
                $"}}"
                };

            return new Styles()
            {
                IsBase = false,
                IsSymple = true,
                Style =
            $"*{{\n" +
            $"  mark: symbol(\"{SelectedForm.ToLower().Translit()}\");\n" +
            $"}}\n" +
            $":mark{{\n" +
            $"    fill:{ToHex(Background)};\n" +
            $"    fill-opacity:{GetOpasity()};\n" +
            $"    stroke:{ToHex(Stroke)};\n" +
            $"    stroke-width:{Width};\n" +
            $"    size:{Size};\n" +
            $"}}"
            };
        }

        /// <summary>
        /// Only R, G and B are written and alpha is left out, so the default blue gives "#0000FF".
        /// </summary>
        private string ToHex(Color c)
        {
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        /// <summary>
        /// Maps the 0–100 percentage to a 0–1 fraction, and anything above 100 gives "1". For
        /// example, 75 gives 0.75. A culture that uses a comma as the decimal separator would print
        /// "0,75", so the comma is replaced to get "0.75".
        /// </summary>
        private string GetOpasity()
        {
            if (Opacity > 100)
                return "1";

            return (Opacity / 100d).ToString().Replace(",", ".");
        }
    }
}
