// Stand-in for the map-layer server's WMS (service/wms, REQUEST=GetMap): a renderer, kept plain. It answers a
// transparent PNG of the asked WIDTH x HEIGHT on which each stored object of the layer named by LAYERS (its
// LayerInfo.Info.TypeName) that passes cql_filter has its points marked as small filled squares.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using CerebellumRestLib.StandIn;

namespace ActiveMapLayersRestAPI.Services
{
    internal static class WmsMap
    {
        public const string Path = "service/wms";
        private const double HalfWorld = 20037508.34;

        public static (byte[] Body, string ContentType) GetMap(HttpListenerRequest request)
        {
            var query = request.QueryString;
            int Size(string key) => Math.Clamp(int.TryParse(query[key] ?? query[key.ToLowerInvariant()], out var v) ? v : 256, 1, 2048);
            var (width, height) = (Size("WIDTH"), Size("HEIGHT"));
            var box = (query["BBOX"] ?? query["bbox"] ?? "").Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
            var pixels = new byte[width * height * 4];
            var layer = LocalStore.Instance.List<Models.Rest.Layer>(StandIn.LayerSections.Layers)
                .FirstOrDefault(l => l.LayerInfo?.Info?.TypeName == (query["LAYERS"] ?? query["layers"]));
            if (layer != null && box.Length == 4 && box.All(double.IsFinite) && box[2] > box[0] && box[3] > box[1])
            {
                foreach (var point in LayersService.Query(layer, new LayerItemsRequestParams { CqlFilter = WebUtility.UrlEncode(query["cql_filter"]) }).SelectMany(f => StoredGeometry.Points(f.Geometry)))
                {
                    var x = point[0] * HalfWorld / 180;
                    var y = Math.Log(Math.Tan((90 + point[1]) * Math.PI / 360)) * HalfWorld / Math.PI;
                    var px = (int)((x - box[0]) / (box[2] - box[0]) * width);
                    var py = (int)((box[3] - y) / (box[3] - box[1]) * height);
                    for (var i = Math.Max(px - 3, 0); i <= Math.Min(px + 3, width - 1); i++)
                    for (var j = Math.Max(py - 3, 0); j <= Math.Min(py + 3, height - 1); j++)
                        new byte[] { 0xD3, 0x2F, 0x2F, 0xFF }.CopyTo(pixels, (j * width + i) * 4);
                }
            }

            return (Png(width, height, pixels), "image/png");
        }

        /// <summary>An RGBA PNG: signature, IHDR, one zlib-compressed IDAT (each row after a 0 filter byte), IEND.</summary>
        private static byte[] Png(int width, int height, byte[] rgba)
        {
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            Int(width).CopyTo(header, 0);
            Int(height).CopyTo(header, 4);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            using (var data = new MemoryStream())
            {
                using (var zlib = new ZLibStream(data, CompressionLevel.Fastest, true))
                {
                    for (var row = 0; row < height; row++)
                    {
                        zlib.WriteByte(0);
                        zlib.Write(rgba, row * width * 4, width * 4);
                    }
                }

                Chunk(png, "IDAT", data.ToArray());
            }

            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var crc = 0xFFFFFFFFu;
            foreach (var b in typed)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }

            png.Write(Int(data.Length));
            png.Write(typed);
            png.Write(Int((int)~crc));
        }

        private static byte[] Int(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }
}
