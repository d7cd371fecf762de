/*
 * Holds one drawing element's values as public fields with non-null defaults, and nothing here
 * checks them or ties them together.
 */
using System;
using System.Drawing.Drawing2D;

namespace DesktopWin
{
    /// <summary>Lightweight entity descriptor for native rendering.</summary>
    public sealed class NCEnt
    {
        public int Ent = -1;
        public int T;                // type index
        /// <summary>
        /// Starts as an empty array rather than null, so it can be read before any values are set.
        /// </summary>
        public double[] V = Array.Empty<double>();
        public int L;                // layer index
        public string S = "";        // pre-extracted text
        public string Just = "";     // text justification
        public bool Proxy;
        public bool NoNear;
        public bool Closed;
        public double X0, Y0, X1, Y1;   // precomputed bounding box
        public bool Bx;              // has bounding box
    }
}
