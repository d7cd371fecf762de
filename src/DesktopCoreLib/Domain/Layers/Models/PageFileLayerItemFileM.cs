/*
 * A layer file with no local copy. It exposes page height and width from the server record and a
 * shortened name for display.
 */
using ActiveMapLayersRestAPI.Models.Rest;

namespace DesktopCoreLib.Domain.Layers.Models
{
    public class PageFileLayerItemFileM : LayerItemFileM
    {
        public PageFileLayerItemFileM(LayerObjectFile layerObjectFile) :
            base(layerObjectFile, null)
        {
        }

        public double? Height => LayerObjectFile.Height;

        public double? Width => LayerObjectFile.Width;

        public string ShortName
        {
            get
            {
                // Names up to 15 characters are returned unchanged. Longer ones keep the first 15
                // characters plus "...", so a 20-character name becomes 18 characters.
                if (Name.Length <=15)
                {
                    return Name;
                }

                return Name.Substring(0, 15) + "...";
            }
        }
    }
}
