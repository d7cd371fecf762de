// Stand-in for ActiveMapLayersRestAPI's layer service: layers, layer objects (with GeoJSON
// geometry), their files and dictionaries are kept in the local store; lists are filtered
// (the CQL the client builds: "field = 'value'", "field ILIKE '%text%'", "field IN ('1','2')",
// "field IS [NOT] NULL", a quoted "_RealValue_<field>" for the stored value of a reference field,
// joined by AND/OR with brackets), sorted and paged there. Reference fields are stored as ids and
// answered as {RefValue, RefValueName} (an array of them for multi-value fields).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using ActiveMapLayersRestAPI.Models.Result;
using ActiveMapLayersRestAPI.Services.Abstract;
using ActiveMapLayersRestAPI.StandIn;
using CerebellumRestLib.Models.JSON.Models;
using CerebellumRestLib.StandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebException = ActiveMapLayersRestAPI.Helpers.WebException;

namespace ActiveMapLayersRestAPI.Services
{
    public class LayersService : ILayersService
    {
        public const string GeomField = "geom";

        private static LocalStore Store => LocalStore.Instance;

        public Task<IEnumerable<Layer>> GetDatatablesAll() => Task.FromResult<IEnumerable<Layer>>(Store.List<Layer>(LayerSections.Layers));

        public Task<IEnumerable<LayerGroup>> GetGroups() => Task.FromResult<IEnumerable<LayerGroup>>(Store.List<LayerGroup>(LayerSections.LayerGroups));

        public Task<IEnumerable<LayerGroup>> GetUserLayerGroups() => GetGroups();

        public Task<Layer> GetLayerById(int layerId) => Task.FromResult(FindLayer(layerId));

        public Task<Layer> AddLayer(LayerEdit edit)
        {
            var id = Store.NextId("layer");
            var layer = new Layer
            {
                Id = id,
                Title = edit.Title,
                NameDb = edit.Name,
                IsLayer = !string.IsNullOrEmpty(edit.LayerInfoEdit?.GeometryType),
                EisTable = true,
                SystemCode = Enum.TryParse<SystemCode>(edit.SystemCode, true, out var code) ? code : SystemCode.LAYER,
                Access = new LayerAccess { Read = true, Write = true, Edit = true, ServiceObjects = edit.DefaultAccess.Any(a => a.ServiceObjects) },
                GroupInfo = new LayerGroupInfo { GroupId = edit.GroupId },
                LayerInfo = new LayerInfo { GeometryType = edit.LayerInfoEdit?.GeometryType, Info = new LayerInfoDetails { TypeName = edit.Name, Style = edit.LayerInfoEdit?.Styles?.Style } },
                Fields = edit.Attributes.Select((a, i) => new LayerField
                {
                    Id = i + 1,
                    NameDb = a.Name,
                    Title = a.Title,
                    View = a.View,
                    FieldType = Enum.TryParse<LayerFieldType>(a.Type, true, out var t) ? t : LayerFieldType.String,
                }).ToList(),
                TitleFields = edit.TitleFields ?? new TitleFields { Fields = edit.ServiceObjects?.TitleFields ?? Array.Empty<string>(), Format = edit.ServiceObjects?.TitleFormat },
            };
            Store.Update<List<Layer>, Layer>(LayerSections.Layers, layers =>
            {
                layers.Add(layer);
                return layer;
            });
            return Task.FromResult(layer);
        }

        public Task<LayerObjects> GetLayerObjects(int layerId, LayerItemsRequestParams request)
        {
            var layer = FindLayer(layerId);
            var limit = request?.Limit > 0 ? request.Limit : 100;
            var page = Math.Max(request?.PageNumber ?? 1, 1);
            var features = Query(layer, request).Skip((page - 1) * limit).Take(limit).Select(f => ToValues(layer, f)).ToList();
            return Task.FromResult(new LayerObjects { GeomFieldName = GeomField, Features = features });
        }

        public Task<int> GetLayerObjectsCount(int layerId, LayerItemsRequestParams request) => Task.FromResult(Query(FindLayer(layerId), request).Count());

        public Task<LayerObject> GetLayerObject(int layerId, long objectId, long? taskId = null)
        {
            var layer = FindLayer(layerId);
            var feature = Features(layerId).FirstOrDefault(f => f.Id == objectId) ?? throw new WebException(HttpStatusCode.NotFound, "Объект не найден");
            return Task.FromResult(new LayerObject { Features = ToValues(layer, feature) });
        }

        public Task<IEnumerable<LayerObjectFile>> GetLayerObjectFiles(int layerId, long objectId, long? taskId = null) =>
            Task.FromResult<IEnumerable<LayerObjectFile>>(Store.List<StoredLayerFile>(LayerSections.LayerFiles)
                .Where(f => f.LayerId == layerId && f.ObjectId == objectId)
                .Select(ToLayerObjectFile).ToList());

        public Task<Dictionary<string, LayerObjects>> GetLayerObjectsByPolygon(IEnumerable<int> layerIds, Dictionary<int, string> filters, IEnumerable<double[]> polygon, string operation = "INTERSECTS")
        {
            var ring = polygon?.ToList() ?? new List<double[]>();
            var found = new Dictionary<string, LayerObjects>();
            foreach (var layerId in layerIds)
            {
                var result = new List<Dictionary<string, object>>();
                var layer = FindLayer(layerId);
                filters ??= new Dictionary<int, string>();
                filters.TryGetValue(layerId, out var cql);
                foreach (var feature in Query(layer, new LayerItemsRequestParams { CqlFilter = cql, Limit = int.MaxValue }))
                {
                    var points = StoredGeometry.Points(feature.Geometry).ToList();
                    if (points.Any(p => Inside(p, ring)) || ring.Any(p => Inside(p, BoundingRing(points))))
                    {
                        result.Add(ToValues(layer, feature));
                    }
                }

                if (result.Count > 0)
                    found[layer.LayerInfo?.Info?.TypeName ?? layer.NameDb] = new LayerObjects { TableId = layerId, GeomFieldName = GeomField, Features = result };
            }

            return Task.FromResult(found);
        }

        public Task<BoundingBox> GetBoundingBox(int layerId, LayerItemsRequestParams request)
        {
            var points = Query(FindLayer(layerId), request).SelectMany(f => StoredGeometry.Points(f.Geometry)).ToList();
            var box = points.Count == 0 ? null : new BBox
            {
                MinX = points.Min(p => p[0]),
                MinY = points.Min(p => p[1]),
                MaxX = points.Max(p => p[0]),
                MaxY = points.Max(p => p[1]),
            };
            return Task.FromResult(new BoundingBox { BBox = box });
        }

        public Task<AddFeatureResult> AddFeature(int layerId, Feature feature)
        {
            FindLayer(layerId);
            var id = Store.NextId("feature");
            var stored = new StoredFeature
            {
                LayerId = layerId,
                Id = id,
                Attributes = (feature.Attributes ?? new List<AttributeValue>()).Where(a => a.Name != null).ToDictionary(a => a.Name, a => a.Value),
                Geometry = ToGeoJson(feature.Geometry),
            };
            Store.Update<List<StoredFeature>, StoredFeature>(LayerSections.Features, list =>
            {
                list.Add(stored);
                return stored;
            }, f => new StoreChangedEventArgs(LayerSections.Features, StoreChangeKinds.Insert, f.Id, 0, f));
            ChangeFiles(layerId, id, feature);
            return Task.FromResult(new AddFeatureResult { Id = id });
        }

        public Task<EditFeatureResult> EditFeature(int layerId, long objectId, Feature feature)
        {
            Store.Update<List<StoredFeature>, StoredFeature>(LayerSections.Features, list =>
            {
                var stored = list.FirstOrDefault(f => f.LayerId == layerId && f.Id == objectId) ?? throw new WebException(HttpStatusCode.NotFound, "Объект не найден");
                foreach (var attribute in feature.Attributes ?? new List<AttributeValue>())
                {
                    if (attribute.Name != null)
                        stored.Attributes[attribute.Name] = attribute.Value;
                }

                if (feature.RemoveGeometry)
                    stored.Geometry = null;
                else if (feature.Geometry is { } geometry && ToGeoJson(geometry) is { } json)
                    stored.Geometry = json;
                return stored;
            }, f => new StoreChangedEventArgs(LayerSections.Features, StoreChangeKinds.Update, f.Id, 0, f));
            ChangeFiles(layerId, (int)objectId, feature);
            return Task.FromResult(new EditFeatureResult { Update = true });
        }

        public Task DeleteObject(int layerId, long objectId)
        {
            Store.Update<List<StoredFeature>, StoredFeature>(LayerSections.Features, list =>
            {
                var stored = list.FirstOrDefault(f => f.LayerId == layerId && f.Id == objectId) ?? throw new WebException(HttpStatusCode.NotFound, "Объект не найден");
                list.Remove(stored);
                return stored;
            }, f => new StoreChangedEventArgs(LayerSections.Features, StoreChangeKinds.Delete, f.Id, 0, f));
            Store.Update<List<StoredLayerFile>, int>(LayerSections.LayerFiles, files => files.RemoveAll(f => f.LayerId == layerId && f.ObjectId == objectId));
            return Task.CompletedTask;
        }

        public Task<IEnumerable<LayerDictionaryValue>> GetDictionaryValues(int layerId, string dictionaryName) =>
            Task.FromResult<IEnumerable<LayerDictionaryValue>>(Store.List<StoredDictionary>(LayerSections.LayerDictionaries)
                .FirstOrDefault(d => d.LayerId == layerId && string.Equals(d.Name, dictionaryName, StringComparison.OrdinalIgnoreCase))?.Values
                ?? new List<LayerDictionaryValue>());

        internal static Layer FindLayer(int layerId) =>
            Store.List<Layer>(LayerSections.Layers).FirstOrDefault(l => l.Id == layerId) ?? throw new WebException(HttpStatusCode.NotFound, "Слой не найден");

        internal static IEnumerable<StoredFeature> Features(int layerId) => Store.List<StoredFeature>(LayerSections.Features).Where(f => f.LayerId == layerId);

        /// <summary>
        /// The attribute values of an object as the server lists them: key field, attributes and GeoJSON geometry; a value
        /// the object does not have (an empty attribute, the geometry of an object without one) is left out.
        /// </summary>
        internal static Dictionary<string, object> ToValues(Layer layer, StoredFeature feature)
        {
            var values = new Dictionary<string, object> { [layer.PkField ?? "id"] = (long)feature.Id };
            foreach (var field in layer.Fields.Where(f => f.NameDb != null && f.NameDb != layer.PkField))
            {
                if (feature.Attributes.TryGetValue(field.NameDb, out var v) && RefValue(layer, field, v) is { } value)
                    values[field.NameDb] = value;
            }

            var points = StoredGeometry.Points(feature.Geometry).ToList();
            if (layer.IsLayer && feature.Geometry != null && points.Count > 0)
            {
                values[GeomField] = feature.Geometry.ToString(Formatting.None);
                values["sys_geom_center"] = new JObject { ["type"] = "Point", ["coordinates"] = new JArray(points.Average(p => p[0]), points.Average(p => p[1])) }.ToString(Formatting.None);
            }

            return values;
        }

        private static readonly LayerFieldType[] SingleReferenceTypes =
        {
            LayerFieldType.LIST, LayerFieldType.dictionary, LayerFieldType.extendeddictionary, LayerFieldType.REFERENCE,
            LayerFieldType.REFERENCE_READ, LayerFieldType.REFERENCE_LINK, LayerFieldType.REFERENCE_LINK_REV, LayerFieldType.REFERENCE_LIST,
            LayerFieldType.REFERENCE_LIST_ICON, LayerFieldType.Reference, LayerFieldType.ListReferencePanel, LayerFieldType.ListReferenceListBox,
            LayerFieldType.ListReferenceCheckBox, LayerFieldType.ListReferenceLink, LayerFieldType.ListReferenceTree, LayerFieldType.ListReferenceScalList,
            LayerFieldType.PickList, LayerFieldType.SuggestionTextbox, LayerFieldType.TreeView, LayerFieldType.OuterPickList, LayerFieldType.OuterTreeView,
            LayerFieldType.Classifier, LayerFieldType.Attachment, LayerFieldType.User, LayerFieldType.Organization, LayerFieldType.Plast,
            LayerFieldType.Partner, LayerFieldType.WellPlatform, LayerFieldType.FieldTripSubject, LayerFieldType.parenttable, LayerFieldType.tas,
            LayerFieldType.objectslist,
        };

        private static readonly LayerFieldType[] MultiReferenceTypes =
        {
            LayerFieldType.REFERENCES, LayerFieldType.REFERENCE_S_ICON, LayerFieldType.REFERENCE_S_READ, LayerFieldType.REFERENCE_S_LINK,
            LayerFieldType.REFERENCE_S_LINK_REV, LayerFieldType.REFERENCE_S_LIST, LayerFieldType.REFERENCE_S_LIST_ICON, LayerFieldType.MultipleReference,
            LayerFieldType.MultipleListReferenceListBox, LayerFieldType.MultipleListReferenceCheckBox, LayerFieldType.MultipleListReferenceLink,
            LayerFieldType.MultipleListReferenceTree, LayerFieldType.MultipleListReferenceScalList, LayerFieldType.MultiPickList,
            LayerFieldType.MultiTreeView, LayerFieldType.TechnicalState, LayerFieldType.OuterMultiPickList, LayerFieldType.ImmovableObject,
            LayerFieldType.Privacy, LayerFieldType.AttachmentMulti, LayerFieldType.UserMulti, LayerFieldType.OrganizationMulti, LayerFieldType.Unit,
            LayerFieldType.PartnerMulti, LayerFieldType.FieldTripSubjectMulti, LayerFieldType.tasmultiple,
        };

        /// <summary>
        /// A reference field's stored id (or ids) as the server answers it: {RefValue, RefValueName}, named from the
        /// field's dictionary or else from the title of the referenced object; other fields as stored.
        /// </summary>
        private static object RefValue(Layer layer, LayerField field, object stored)
        {
            if (stored == null || field.FieldType is not { } type)
                return stored;
            var multi = MultiReferenceTypes.Contains(type);
            if (!multi && !SingleReferenceTypes.Contains(type))
                return stored;
            var names = Store.List<StoredDictionary>(LayerSections.LayerDictionaries)
                .FirstOrDefault(d => d.LayerId == layer.Id && string.Equals(d.Name, field.NameDb, StringComparison.OrdinalIgnoreCase))?.Values
                ?? new List<LayerDictionaryValue>();
            JObject One(string id)
            {
                var name = names.FirstOrDefault(n => n.RefValue?.ToString(CultureInfo.InvariantCulture) == id)?.RefValueName;
                if (name == null && field.RefInfo?.TableId is { } tableId && int.TryParse(id, out var objectId) &&
                    Features(tableId).FirstOrDefault(f => f.Id == objectId) is { } target)
                    name = ReportBuilder.Title(FindLayer(tableId), target);
                return new JObject { ["RefValue"] = int.TryParse(id, out var refValue) ? refValue : null, ["RefValueName"] = name };
            }

            var ids = Texts(stored).Where(t => t.Length > 0).ToList();
            if (multi)
                return new JArray(ids.Select(One));
            return ids.Count == 0 ? null : One(ids[0]);
        }

        /// <summary>A stored value as texts: the items of a list, the ids of a comma-separated text, or the value itself.</summary>
        private static IEnumerable<string> Texts(object value) => value switch
        {
            null => Enumerable.Empty<string>(),
            JArray array => array.Select(t => t.ToString().Trim()),
            string text => text.Split(',').Select(t => t.Trim()),
            _ => new[] { Convert.ToString(value, CultureInfo.InvariantCulture) },
        };

        internal static IEnumerable<StoredFeature> Query(Layer layer, LayerItemsRequestParams request)
        {
            var condition = new CqlParser(request?.CqlFilter).Parse();
            var features = Features(layer.Id).Where(f => condition(layer, f));
            if (string.IsNullOrWhiteSpace(request?.OrderBy))
                return features.OrderBy(f => f.Id);
            object Key(StoredFeature f) => request.OrderBy == layer.PkField ? f.Id : f.Attributes.TryGetValue(request.OrderBy, out var v) ? v?.ToString() : null;
            return request.ASC ? features.OrderBy(Key, Comparer<object>.Create(CompareValues)) : features.OrderByDescending(Key, Comparer<object>.Create(CompareValues));
        }

        private static int CompareValues(object a, object b)
        {
            if (double.TryParse(a?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(b?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var y))
                return x.CompareTo(y);
            return string.Compare(a?.ToString(), b?.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Reads a CQL filter into one condition on a layer object. A comparison of a list value holds when one of its
        /// items matches; IS NULL holds for a missing, empty or empty-list value.
        /// </summary>
        private sealed class CqlParser
        {
            private static readonly Regex Comparison = new(
                @"\G\s*(?:""(?<field>[^""]+)""|(?<field>[\w.]+))\s*(?:(?<null>IS\s+(?<not>NOT\s+)?NULL)|" +
                @"(?<op>=|<>|!=|>=|<=|>|<|NOT\s+I?LIKE|ILIKE|LIKE|NOT\s+IN|IN)\s*(?<value>'(?:[^']|'')*'|\((?:[^()']|'(?:[^']|'')*')*\)|[^\s()]+))",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            private readonly string _text;
            private int _position;

            // The filter travels in the query string: the client URL-encodes it, the server decodes it.
            public CqlParser(string cql) => _text = string.IsNullOrWhiteSpace(cql) ? string.Empty : WebUtility.UrlDecode(cql);

            public Func<Layer, StoredFeature, bool> Parse()
            {
                if (_text.Trim().Length == 0)
                    return (_, _) => true;
                var condition = Or();
                if (_text[_position..].Trim().Length > 0)
                    throw Error();
                return condition;
            }

            private Func<Layer, StoredFeature, bool> Or()
            {
                var left = And();
                while (Word("OR"))
                {
                    var (first, second) = (left, And());
                    left = (layer, f) => first(layer, f) || second(layer, f);
                }

                return left;
            }

            private Func<Layer, StoredFeature, bool> And()
            {
                var left = Primary();
                while (Word("AND"))
                {
                    var (first, second) = (left, Primary());
                    left = (layer, f) => first(layer, f) && second(layer, f);
                }

                return left;
            }

            private Func<Layer, StoredFeature, bool> Primary()
            {
                if (Word("NOT"))
                {
                    var inner = Primary();
                    return (layer, f) => !inner(layer, f);
                }

                var match = Comparison.Match(_text, _position);
                if (!match.Success)
                {
                    if (!Symbol('('))
                        throw Error();
                    var group = Or();
                    if (!Symbol(')'))
                        throw Error();
                    return group;
                }

                _position = match.Index + match.Length;
                var field = match.Groups["field"].Value;
                // "_RealValue_<field>" names the value stored in a reference field (its id), which is what the store keeps.
                if (field.StartsWith("_RealValue_", StringComparison.Ordinal))
                    field = field["_RealValue_".Length..];
                if (match.Groups["null"].Success)
                {
                    var not = match.Groups["not"].Success;
                    return (layer, f) => !Values(layer, f, field).Any(v => v.Length > 0) != not;
                }

                var op = Regex.Replace(match.Groups["op"].Value.ToUpperInvariant(), @"\s+", " ");
                var raw = match.Groups["value"].Value;
                var negate = op.StartsWith("NOT ", StringComparison.Ordinal) || op is "<>" or "!=";
                Func<string, bool> test = op.TrimStart('N', 'O', 'T', ' ') switch
                {
                    "IN" => text => List(raw).Contains(text),
                    "LIKE" or "ILIKE" => text => Regex.IsMatch(text, "^" + Regex.Escape(Unquote(raw)).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    ">" => text => CompareValues(text, Unquote(raw)) > 0,
                    "<" => text => CompareValues(text, Unquote(raw)) < 0,
                    ">=" => text => CompareValues(text, Unquote(raw)) >= 0,
                    "<=" => text => CompareValues(text, Unquote(raw)) <= 0,
                    _ => text => CompareValues(text, Unquote(raw)) == 0,
                };
                return (layer, f) => Values(layer, f, field).DefaultIfEmpty(string.Empty).Any(test) != negate;
            }

            private static IEnumerable<string> Values(Layer layer, StoredFeature f, string field) =>
                field == layer.PkField ? new[] { f.Id.ToString(CultureInfo.InvariantCulture) }
                : f.Attributes.TryGetValue(field, out var v) ? v is string text ? new[] { text } : Texts(v) : Enumerable.Empty<string>();

            private static List<string> List(string raw) =>
                Regex.Matches(raw.Trim().TrimStart('(').TrimEnd(')'), @"'(?:[^']|'')*'|[^,\s]+").Select(m => Unquote(m.Value)).ToList();

            private static string Unquote(string value)
            {
                value = value.Trim();
                return value.Length >= 2 && value[0] == '\'' && value[^1] == '\'' ? value[1..^1].Replace("''", "'") : value.Trim('"');
            }

            private bool Word(string word)
            {
                var match = Regex.Match(_text[_position..], @"^\s*" + word + @"\b", RegexOptions.IgnoreCase);
                if (match.Success)
                    _position += match.Length;
                return match.Success;
            }

            private bool Symbol(char symbol)
            {
                var skipped = _position;
                while (skipped < _text.Length && char.IsWhiteSpace(_text[skipped]))
                    skipped++;
                if (skipped >= _text.Length || _text[skipped] != symbol)
                    return false;
                _position = skipped + 1;
                return true;
            }

            private WebException Error() => new(HttpStatusCode.BadRequest, "Неверный фильтр: " + _text);
        }

        private static List<double[]> BoundingRing(List<double[]> points) => points.Count == 0 ? new List<double[]>() : new List<double[]>
        {
            new[] { points.Min(p => p[0]), points.Min(p => p[1]) },
            new[] { points.Max(p => p[0]), points.Min(p => p[1]) },
            new[] { points.Max(p => p[0]), points.Max(p => p[1]) },
            new[] { points.Min(p => p[0]), points.Max(p => p[1]) },
        };

        /// <summary>Ray casting; a ring of fewer than three points holds nothing.</summary>
        private static bool Inside(double[] p, List<double[]> ring)
        {
            if (ring.Count < 3)
                return false;
            var inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if ((ring[i][1] > p[1]) != (ring[j][1] > p[1]) &&
                    p[0] <= (ring[j][0] - ring[i][0]) * (p[1] - ring[i][1]) / (ring[j][1] - ring[i][1]) + ring[i][0])
                    inside = !inside;
            }

            return inside;
        }

        private static JObject ToGeoJson(FeatureGeom geometry)
        {
            object coordinates = geometry switch
            {
                PointFeatureGeom g => g.Coordinates,
                MultiPointFeatureGeom g => g.Coordinates,
                LineFeatureGeom g => g.Coordinates,
                MultiLineFeatureGeom g => g.Coordinates,
                PolygonFeatureGeom g => g.Coordinates,
                MultiPolygonFeatureGeom g => g.Coordinates,
                _ => null,
            };
            if (coordinates == null)
                return null;
            var type = geometry switch
            {
                PointFeatureGeom => "Point",
                MultiPointFeatureGeom => "MultiPoint",
                LineFeatureGeom => "LineString",
                MultiLineFeatureGeom => "MultiLineString",
                PolygonFeatureGeom => "Polygon",
                _ => "MultiPolygon",
            };
            return new JObject { ["type"] = type, ["coordinates"] = JToken.FromObject(coordinates) };
        }

        /// <summary>Attaches uploaded files, photos and pages to the object and drops the removed ones.</summary>
        private static void ChangeFiles(int layerId, int objectId, Feature feature)
        {
            var attach = (feature.Files ?? new List<FeatureFile>()).Select(f => (f, "file"))
                .Concat((feature.Photos ?? new List<FeatureFile>()).Select(f => (f, "photo"))).ToList();
            var remove = (feature.RemoveFiles ?? new List<string>()).Concat(feature.RemovePhotos ?? new List<string>())
                .Concat(feature.RemovePages ?? new List<string>()).ToHashSet();
            var pages = feature.Pages ?? new List<FeaturePage>();
            if (attach.Count == 0 && remove.Count == 0 && pages.Count == 0)
                return;
            Store.Update<List<StoredLayerFile>, int>(LayerSections.LayerFiles, files =>
            {
                foreach (var (file, kind) in attach)
                {
                    var stored = files.FirstOrDefault(x => x.Uuid == file.Uuid);
                    if (stored == null)
                        continue;
                    stored.LayerId = layerId;
                    stored.ObjectId = objectId;
                    stored.Kind = kind;
                    stored.Name = file.Name ?? stored.Name;
                }

                foreach (var page in pages)
                {
                    files.Add(new StoredLayerFile
                    {
                        Id = Store.NextId("layerFile"),
                        Uuid = Guid.NewGuid().ToString(),
                        LayerId = layerId,
                        ObjectId = objectId,
                        Kind = "page",
                        Name = page.Description,
                        Url = page.Url,
                        Description = page.Description,
                        Width = page.Size?.Width,
                        Height = page.Size?.Height,
                    });
                }

                return files.RemoveAll(f => f.LayerId == layerId && f.ObjectId == objectId &&
                                            (remove.Contains(f.Id.ToString()) || remove.Contains(f.Uuid)));
            });
        }

        internal static LayerObjectFile ToLayerObjectFile(StoredLayerFile f) => new()
        {
            Id = f.Id,
            FileName = f.Name,
            Url = f.Kind == "page" ? f.Url : FileServer.Instance.BaseUri + ServiceObjectFileService.Folder + "/" + f.StoredName,
            Type = new LayerObjectFileType { Name = f.Kind switch { "photo" => FileType.IMAGE, "page" => FileType.HTML, _ => FileType.FILE } },
            Width = f.Width,
            Height = f.Height,
            AsUrl = f.Kind == "page",
        };
    }
}
