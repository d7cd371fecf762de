using System.Collections.Concurrent;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services;
using ActiveMapLayersRestAPI.Services.ReportsWS;
using Microsoft.Extensions.Logging.Abstractions;
using ReportGeneratorLibrary.Models;
using ReportGeneratorLibrary.Models.Parametrs;
using ReportGeneratorLibrary.Models.Settings;
using ReportGeneratorLibrary.Services;
using Xunit;

namespace IxleZo.Libs.Tests;

public class ReportTests
{
    private readonly string _tempFolder = Directory.CreateTempSubdirectory("libs-reports-").FullName;
    private readonly ReportService _reportService;

    public ReportTests()
    {
        _reportService = new ReportService(NullLogger<ReportService>.Instance, new ReportsService(), new WebSocketReports(),
            new ModuleSettings { TempFolderPath = _tempFolder }, "en");
    }

    [Fact]
    public void Report_parameters_check_their_values()
    {
        var report = new Report
        {
            Id = 100,
            Parameters = new[]
            {
                new ReportParameter { Id = 1, Name = "author", ParameterType = "text", Required = true },
                new ReportParameter { Id = 2, Name = "count", ParameterType = "int", DefaultValue = "5" },
                new ReportParameter { Id = 3, Name = "rate", ParameterType = "num" },
                new ReportParameter { Id = 4, Name = "sys_object_ids", ParameterType = "list" },
            },
        };

        var parameters = new ParametrsCollection(report, _reportService, new ReportFilters(7, new[] { 1, 2 })).Parameters;
        var (author, count, rate, objects) = (parameters[0], parameters[1], parameters[2], parameters[3]);

        Assert.Equal("Is required parametr", author.Error);
        author.Value = "Ivanov";
        Assert.Equal("", author.Error);
        Assert.Equal(5, count.Value);
        count.Value = "five";
        Assert.Equal("Is not an integer value!", count.Error);
        rate.Value = "x1";
        Assert.Equal("It's not a double", rate.Error);
        Assert.Equal(new[] { 1, 2 }, (IEnumerable<int>)objects.StringValue);
        // Opened from a layer table with nothing selected the object ids are null and read as empty.
        Assert.Equal("", new ParametrsCollection(report, _reportService, new ReportFilters(7, null)).Parameters[3].StringValue);
        // A library parameter whose values the server does not give keeps its default.
        report.Parameters = new[] { new ReportParameter { Id = 5, Name = "street", ParameterType = "int", Lib = true, DefaultValue = "3" } };
        Assert.Equal(3, new ParametrsCollection(report, _reportService, new ReportFilters(7, null)).Parameters.Single().Value);
    }

    [Fact]
    public async Task A_report_is_generated_over_the_socket_downloaded_and_opened()
    {
        var answers = new ConcurrentQueue<ReportItemAction>();
        var reports = new ReportsVM(NullLoggerFactory.Instance, NullLogger<ReportsVM>.Instance, _reportService, answers.Enqueue);
        await reports.Load(new ReportFilters(1, new[] { 1, 2 }));

        Assert.Single(reports.CreateReports).CreateReport();
        ReportItemM ready = null;
        for (var i = 0; i < 100 && ready == null; i++)
        {
            await Task.Delay(100);
            ready = answers.Select(a => a.Report).OfType<ReportItemM>().FirstOrDefault(r => r.OpenVisibility);
        }
        reports.CloseWS();

        Assert.NotNull(ready);
        Assert.Equal((int)ReportStatus.Successfully, ready.Status);
        await ready.OpenFile();
        var file = Assert.Single(Directory.GetFiles(_tempFolder));
        Assert.True(new FileInfo(file).Length > 0);
        Assert.True(TestEnvironment.WasOpened(file));
    }
}
