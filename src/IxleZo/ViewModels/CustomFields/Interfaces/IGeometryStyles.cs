/*
 * Builds the Mapsui styles for editing: a style for selected features, a style for the writable
 * layer, and a marker style for vertices. The look comes from mutable fields that start with
 * defaults, and Init can overwrite any of them. Each getter reads the fields when it is called and
 * returns new style objects, so a style created before Init keeps the old values. A geometry type
 * of exactly "POINT" gives a SymbolStyle, and any other value, null included, gives a VectorStyle.
 */
using Mapsui.Styles;

namespace IxleZo.ViewModels.CustomFields.Interfaces
{
    public interface IGeometryStyles
    {
        IStyle GetSelectedLayerStyle(string geomType);
        IStyle GetVertexLayerStyle();
        /// <summary>
        /// Callers that use the interface and leave out the argument pass null, which yields the
        /// VectorStyle branch.
        /// </summary>
        IStyle GetWritableLayerStyle(string geomType = null);
        void Init(Color? editObjFill = null, Color? editObjLine = null, Color? editObjOutline = null, double? pointSize = null, double? penWidth = null, double? outlineWidth = null, Color? vertexFill = null, Color? vertexOutline = null, double? vertexPointSize = null, double? vertexOutlineWidth = null);
    }

    internal class GeometryStyles : IGeometryStyles
    {
        /// <summary>
        /// Init has no parameter for this fill, so selected features always use this colour. The
        /// selected and writable styles differ only in their fill.
        /// </summary>
        private Color _selectedFillEditModeColor = new Color(126, 214, 214, 180);

        private Color _fillEditModeColor = new Color(124, 22, 111, 180);
        private Color _lineEditModeColor = new Color(240, 40, 40, 240);
        private Color _outlineEditModeColor = new Color(150, 150, 150, 240);
        /// <summary>
        /// Sets SymbolScale, a multiplier on the symbol size, so 0.5 draws the point at half size.
        /// </summary>
        private double _pointSize = 0.5;
        private double _penWidth = 2;
        private double _outlineWidth = 2;
        private Color _vertexFillEditModeColor = new Color(124, 22, 111, 180);
        private Color _vertexOutlineEditModeColor = new Color(150, 150, 150, 240);
        private double _vertexPointSize = 0.5;
        private double _vertexOutlineWidth = 2;

        public GeometryStyles() { }
        public IStyle GetSelectedLayerStyle(string geomType)
        {
            // The comparison is ordinal and case-sensitive, so "Point" or "MULTIPOINT" gets the
            // VectorStyle below.
            if (geomType == "POINT")
            {
                return new SymbolStyle
                {
                    SymbolScale = _pointSize,
                    Fill = new Brush(_selectedFillEditModeColor),
                    Outline = new Pen(_outlineEditModeColor, _outlineWidth)
                };
            }
            // Line features use the Line pen, and polygons use Fill and Outline. The same object
            // serves both.
            return new VectorStyle
            {
                Fill = new Brush(_selectedFillEditModeColor),
                Line = new Pen(_lineEditModeColor, _penWidth),
                Outline = new Pen(_outlineEditModeColor, _outlineWidth)
            };
        }
        /// <summary>
        /// Ignores the geometry type and reads only the vertex fields, so changing the feature
        /// sizes in Init leaves vertex markers as they were.
        /// </summary>
        public IStyle GetVertexLayerStyle()
        {
            return new SymbolStyle
            {
                SymbolScale = _vertexPointSize,
                Fill = new Brush(_vertexFillEditModeColor),
                Outline = new Pen(_vertexOutlineEditModeColor, _vertexOutlineWidth)
            };
        }
        /// <summary>
        /// This method has no default value, unlike the interface, so a call through a
        /// GeometryStyles variable must pass an argument.
        /// </summary>
        public IStyle GetWritableLayerStyle(string geomType)
        {
            if (geomType == "POINT")
            {
                return new SymbolStyle
                {
                    SymbolScale = _pointSize,
                    Fill = new Brush(_fillEditModeColor),
                    Outline = new Pen(_outlineEditModeColor, _outlineWidth)
                };
            }
            return new VectorStyle
            {
                Fill = new Brush(_fillEditModeColor),
                Line = new Pen(_lineEditModeColor, _penWidth),
                Outline = new Pen(_outlineEditModeColor, _outlineWidth)
            };
        }

        /// <summary>
        /// Only non-null arguments overwrite a field, so calls add up, and passing null cannot
        /// restore a default. For example, Init(penWidth: 4) followed by
        /// GetWritableLayerStyle("LINE") gives a Line pen of width 4, while the outline keeps width
        /// 2.
        /// </summary>
        public void Init(Color? editObjFill = null, Color? editObjLine = null, Color? editObjOutline = null, double? pointSize = null, double? penWidth = null, double? outlineWidth = null, Color? vertexFill = null, Color? vertexOutline = null, double? vertexPointSize = null, double? vertexOutlineWidth = null)
        {
            if (editObjFill != null)
            {
                _fillEditModeColor = editObjFill.Value;
            }
            if (editObjLine != null)
            {
                _lineEditModeColor = editObjLine.Value;
            }
            if (editObjOutline != null)
            {
                _outlineEditModeColor = editObjOutline.Value;
            }
            if (pointSize != null)
            {
                _pointSize = (double)pointSize;
            }
            if (penWidth != null)
            {
                _penWidth = (double)penWidth;
            }
            if (outlineWidth != null)
            {
                _outlineWidth = (double)outlineWidth;
            }
            if (vertexFill != null)
            {
                _vertexFillEditModeColor = vertexFill.Value;
            }
            if (vertexOutline != null)
            {
                _vertexOutlineEditModeColor = vertexOutline.Value;
            }
            if (vertexPointSize != null)
            {
                _vertexPointSize = (double)vertexPointSize;
            }
            if (vertexOutlineWidth != null)
            {
                _vertexOutlineWidth = (double)vertexOutlineWidth;
            }
        }
    }
}
