/*
 * The track of a recorded video as the mobile client writes it into the file's Description (JSON):
 * the points the camera passed, in recording order.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxleZo.Models.VideoViewer
{
    public class VideoRecordInfoM
    {
        [JsonProperty("points")]
        public List<VideoRecordPointM> Points { get; set; } = new();
    }

    public class VideoRecordPointM
    {
        [JsonProperty("lat")]
        public double Lat { get; set; }

        [JsonProperty("lon")]
        public double Lon { get; set; }
    }
}
