// Stand-in for ActiveMapLayersRestAPI's reports and the reports web socket: a report request
// builds a report file (rtf/doc, pdf or xlsx) from the stored layer objects of the layers the report
// refers to, keeps it in the store and answers through the socket's events (in queue, in work, ready).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.ReportsWS;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using ActiveMapLayersRestAPI.StandIn;
using ClosedXML.Excel;
using CerebellumRestLib.StandIn;
using WebException = ActiveMapLayersRestAPI.Helpers.WebException;

namespace ActiveMapLayersRestAPI.Services
{
    public class ReportsService : IReportsService
    {
        internal const string Folder = "reports";

        public Task<IEnumerable<Report>> GetReports(ReportType? reportType = null, int[] taskTypes = null, int[] layerIds = null) =>
            Task.FromResult<IEnumerable<Report>>(LocalStore.Instance.List<Report>(LayerSections.Reports)
                .Where(r => reportType == null || r.ReportType == (int)reportType)
                .Where(r => layerIds == null || layerIds.Length == 0 || r.References.Any(layerIds.Contains))
                .Where(r => taskTypes == null || taskTypes.Length == 0 || r.ReportType == (int)ReportType.TaskLibrary)
                .ToList());

        /// <summary>Values of a parameter: the objects of its layer when it is a Lib parameter, else its possible values.</summary>
        public Task<IEnumerable<ParametrValues>> GetParametrValues(int reportId, int parametrId)
        {
            var report = LocalStore.Instance.List<Report>(LayerSections.Reports).FirstOrDefault(r => r.Id == reportId)
                         ?? throw new WebException(HttpStatusCode.NotFound, "Отчёт не найден");
            var parameter = report.Parameters.FirstOrDefault(p => p.Id == parametrId) ?? throw new WebException(HttpStatusCode.NotFound, "Параметр не найден");
            if (parameter.Lib && parameter.LibLayerId is { } layerId)
            {
                var layer = LayersService.FindLayer(layerId);
                return Task.FromResult<IEnumerable<ParametrValues>>(LayersService.Features(layerId)
                    .Select(f => new ParametrValues { Id = f.Id, Name = ReportBuilder.Title(layer, f) }).ToList());
            }

            return Task.FromResult<IEnumerable<ParametrValues>>(parameter.PossibleValues.Values.Select(v => new ParametrValues { Id = v, Name = v }).ToList());
        }

        public Task<Stream> DownloadReport(string fileName)
        {
            var path = LocalStore.Instance.StoredFilePath(Folder, Path.GetFileName(fileName));
            if (!File.Exists(path))
                throw new WebException(HttpStatusCode.NotFound, "Файл отчёта не найден");
            return Task.FromResult<Stream>(File.OpenRead(path));
        }

        public Task<IEnumerable<ReportItem>> GetSavedReports() => Task.FromResult<IEnumerable<ReportItem>>(LocalStore.Instance.List<ReportItem>(LayerSections.SavedReports));
    }

    /// <summary>Builds report files from the stored layer objects.</summary>
    internal static class ReportBuilder
    {
        public static string Title(Layer layer, StoredFeature f) =>
            StoredObjectTitle.Of(layer.TitleFields?.Fields, n => f.Attributes.TryGetValue(n, out var v) ? v : null, f.Id);

        /// <summary>Rows of the report: one table per referenced layer, optionally only the chosen objects.</summary>
        public static List<(string Title, List<string> Header, List<List<string>> Rows)> Tables(Report report, ReportParametrs request)
        {
            var layerParam = request.Params?.FirstOrDefault(p => p.Name == "sys_layer_id")?.Value?.ToString();
            var objectValue = request.Params?.FirstOrDefault(p => p.Name == "sys_object_ids")?.Value;
            var objectParam = objectValue is System.Collections.IEnumerable list and not string ? string.Join(",", list.Cast<object>()) : objectValue?.ToString();
            var objectIds = objectParam?.Split(new[] { ',', ';', ' ', '[', ']' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.TryParse(s, out var i) ? i : -1).ToHashSet();
            var layerIds = int.TryParse(layerParam, out var one) ? new List<int> { one } : report.References;
            var tables = new List<(string, List<string>, List<List<string>>)>();
            foreach (var layerId in layerIds)
            {
                var layer = LayersService.FindLayer(layerId);
                var fields = layer.Fields.Where(f => f.View && f.NameDb != null).ToList();
                var rows = LayersService.Features(layerId)
                    .Where(f => objectIds == null || objectIds.Count == 0 || objectIds.Contains(f.Id))
                    .Select(f => new List<string> { f.Id.ToString(CultureInfo.InvariantCulture) }
                        .Concat(fields.Select(x => f.Attributes.TryGetValue(x.NameDb, out var v) ? Convert.ToString(v, CultureInfo.CurrentCulture) ?? "" : "")).ToList())
                    .ToList();
                tables.Add((layer.Title, new List<string> { "Id" }.Concat(fields.Select(f => f.Title ?? f.NameDb)).ToList(), rows));
            }

            return tables;
        }

        public static void Write(string path, string format, Report report, ReportParametrs request)
        {
            var tables = Tables(report, request);
            var parameters = (request.Params ?? new List<ParametrValue>()).Where(p => !p.Name.StartsWith("sys_", StringComparison.Ordinal))
                .Select(p => $"{p.Name}: {p.Value}").ToList();
            switch (format)
            {
                case "xlsx":
                    using (var book = new XLWorkbook())
                    {
                        var sheet = book.Worksheets.Add("Report");
                        var row = 1;
                        sheet.Cell(row++, 1).Value = report.Name;
                        foreach (var p in parameters)
                            sheet.Cell(row++, 1).Value = p;
                        foreach (var (title, header, rows) in tables)
                        {
                            row++;
                            sheet.Cell(row++, 1).Value = title;
                            foreach (var line in new[] { header }.Concat(rows))
                            {
                                for (var c = 0; c < line.Count; c++)
                                    sheet.Cell(row, c + 1).Value = line[c];
                                row++;
                            }
                        }

                        book.SaveAs(path);
                    }

                    break;
                case "pdf":
                    var lines = new List<string> { report.Name }.Concat(parameters)
                        .Concat(tables.SelectMany(t => new[] { "", t.Title, string.Join(" | ", t.Header) }.Concat(t.Rows.Select(r => string.Join(" | ", r))))).ToList();
                    File.WriteAllBytes(path, Pdf(lines));
                    break;
                default:
                    File.WriteAllText(path, Rtf(report.Name, parameters, tables), Encoding.ASCII);
                    break;
            }
        }

        private static string Rtf(string name, List<string> parameters, List<(string Title, List<string> Header, List<List<string>> Rows)> tables)
        {
            var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1251\deff0{\fonttbl{\f0 Arial;}}\fs20 ");
            rtf.Append(@"{\b\fs28 ").Append(Escape(name)).Append(@"}\par ");
            foreach (var p in parameters)
                rtf.Append(Escape(p)).Append(@"\par ");
            foreach (var (title, header, rows) in tables)
            {
                rtf.Append(@"\par{\b ").Append(Escape(title)).Append(@"}\par ");
                foreach (var line in new[] { header }.Concat(rows))
                {
                    rtf.Append(@"\trowd");
                    for (var c = 1; c <= line.Count; c++)
                        rtf.Append(@"\cellx").Append(c * 2000);
                    foreach (var cell in line)
                        rtf.Append(@"\intbl ").Append(Escape(cell)).Append(@"\cell");
                    rtf.Append(@"\row ");
                }
            }

            return rtf.Append('}').ToString();
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (var ch in text ?? "")
            {
                if (ch is '\\' or '{' or '}')
                    sb.Append('\\').Append(ch);
                else if (ch > 127)
                    sb.Append(@"\u").Append((short)ch).Append('?');
                else
                    sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>A one-page-per-50-lines PDF with the lines in a built-in font (Latin letters; others become '?').</summary>
        private static byte[] Pdf(List<string> lines)
        {
            var pages = lines.Select((l, i) => (l, i)).GroupBy(x => x.i / 50).Select(g => g.Select(x => x.l).ToList()).DefaultIfEmpty(new List<string>()).ToList();
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            foreach (var page in pages)
            {
                var content = new StringBuilder("BT /F1 10 Tf 40 800 Td 14 TL ");
                foreach (var line in page)
                    content.Append('(').Append(new string(line.Select(c => c < 128 ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '");
                content.Append(" ET");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
                kids.Add(objects.Count);
            }

            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {kids.Count} >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }

            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets)
                pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}

namespace ActiveMapLayersRestAPI.Services.ReportsWS
{
    /// <summary>
    /// The reports socket. Requests are worked off one after another on a background task; each step
    /// is answered through ReportsAnswerRecieved.
    /// </summary>
    public class WebSocketReports : IWebSocketReports
    {
        private const int Failed = 0, Ready = 1, InWork = 2, Canceled = 3, InQueue = 4;
        private readonly SemaphoreSlim _queue = new(1, 1);
        private readonly HashSet<string> _canceled = new();
        private bool _connected;

        public event EventHandler<ReportsAnswerEventArgs> ReportsAnswerRecieved;

        public void Connect(string lang) => _connected = true;

        public void ReConnect(string lang) => _connected = true;

        public void Close() => _connected = false;

        public void SendConnectToReports() =>
            Answer(new AnswerConnectedToReports { Data = LocalStore.Instance.List<ReportItem>(LayerSections.SavedReports) });

        public void SendGetReport(ReportParametrs parametrs)
        {
            var report = LocalStore.Instance.List<Report>(LayerSections.Reports).FirstOrDefault(r => r.Id == parametrs.ReportId);
            var format = string.IsNullOrWhiteSpace(parametrs.FileType) ? report?.PreferredFormat ?? "rtf" : parametrs.FileType;
            var item = new ReportItem
            {
                TaskId = Guid.NewGuid().ToString("N"),
                ReportId = parametrs.ReportId,
                Alias = report?.Name,
                Format = format,
                Status = InQueue,
            };
            Save(item);
            Answer(new AnswerReportInQueue { Data = item });
            _ = Task.Run(() => Work(item, report, parametrs));
        }

        public void SendCancelReport(ReporTaskId taskId)
        {
            lock (_canceled)
                _canceled.Add(taskId.TaskId);
        }

        public void SendDeleteReport(ReporTaskId taskId)
        {
            var removed = LocalStore.Instance.Update<List<ReportItem>, ReportItem>(LayerSections.SavedReports, items =>
            {
                var item = items.FirstOrDefault(i => i.TaskId == taskId.TaskId);
                if (item != null)
                    items.Remove(item);
                return item;
            });
            if (removed?.Name != null)
                File.Delete(LocalStore.Instance.StoredFilePath(ReportsService.Folder, removed.Name));
            Answer(new AnswerReportDeleted { Data = new ReportDeleteInfo { TaskId = taskId.TaskId, Text = removed?.Alias } });
        }

        private async Task Work(ReportItem item, Report report, ReportParametrs parametrs)
        {
            await _queue.WaitAsync();
            try
            {
                if (IsCanceled(item))
                    return;
                item.Status = InWork;
                Save(item);
                Answer(new AnswerReportInWork { Data = item });
                if (report == null)
                    throw new WebException(HttpStatusCode.NotFound, "Отчёт не найден");
                var name = $"{item.TaskId}.{item.Format}";
                var path = LocalStore.Instance.StoredFilePath(ReportsService.Folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                ReportBuilder.Write(path, item.Format, report, parametrs);
                if (IsCanceled(item))
                {
                    File.Delete(path);
                    return;
                }

                item.Name = name;
                item.Status = Ready;
                Save(item);
                Answer(new AnswerReportReady { Data = item });
            }
            catch (Exception)
            {
                item.Status = Failed;
                Save(item);
                Answer(new AnswerReportReady { Data = item });
            }
            finally
            {
                _queue.Release();
            }
        }

        private bool IsCanceled(ReportItem item)
        {
            lock (_canceled)
            {
                if (!_canceled.Remove(item.TaskId))
                    return false;
            }

            item.Status = Canceled;
            Save(item);
            Answer(new AnswerReportCanceled { Data = item });
            return true;
        }

        private static void Save(ReportItem item) =>
            LocalStore.Instance.Update<List<ReportItem>, ReportItem>(LayerSections.SavedReports, items =>
            {
                items.RemoveAll(i => i.TaskId == item.TaskId);
                items.Add(item);
                return item;
            });

        private void Answer(Command answer) => ReportsAnswerRecieved?.Invoke(this, new ReportsAnswerEventArgs(answer));
    }
}
