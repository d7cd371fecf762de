using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using LorveTor.Core.Models;
using LorveTor.Core.Repositories;
using Xunit;

namespace Dictation.Tests;

public class ModelRepositoryTests
{
    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    /// <summary>Serves <paramref name="body"/> at every path of a loopback address until disposed.</summary>
    private static (HttpListener Listener, string BaseUrl) Serve(byte[] body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        var baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                context.Response.ContentLength64 = body.Length;
                // In pieces, so that progress is seen before the download ends.
                foreach (var piece in body.Chunk(body.Length / 4))
                {
                    await context.Response.OutputStream.WriteAsync(piece);
                    await context.Response.OutputStream.FlushAsync();
                    await Task.Delay(50);
                }

                context.Response.Close();
            }
        });
        return (listener, baseUrl);
    }

    [Fact]
    public async Task Downloads_with_progress_verifies_the_checksum_resolves_lists_and_deletes()
    {
        var body = RandomNumberGenerator.GetBytes(400_000);
        var (listener, baseUrl) = Serve(body);
        using var _ = listener;
        var sha = Convert.ToHexString(SHA256.HashData(body));
        var overrides = new Dictionary<string, WhisperGgmlModelEntry>
        {
            ["test-model"] = new("test-model", "ggml-test-model.bin", [baseUrl + "ggml-test-model.bin"], sha),
            ["corrupt"] = new("corrupt", "ggml-corrupt.bin", [baseUrl + "ggml-corrupt.bin"], new string('0', 64)),
        };
        var cache = TestSupport.NewTempDirectory();
        var repository = new WhisperGgmlModelRepository(cache, null, overrides);
        var progress = new Recorder();

        // Off the test's synchronization context, as the app calls it from the thread pool.
        var path = await Task.Run(() => repository.EnsureModelAsync("test-model", progress, TestContext.Current.CancellationToken));

        Assert.Equal(Path.Combine(cache, "ggml-test-model.bin"), path);
        Assert.Equal(path, repository.ResolveModelPath("test-model"));
        Assert.Equal(body, File.ReadAllBytes(path));
        lock (progress.Values)
        {
            Assert.Contains(progress.Values, v => v is > 0 and < 1);
            Assert.Equal(1d, progress.Values.Max());
        }
        Assert.Contains("test-model", await repository.ListModelsAsync());
        Assert.Contains("tiny.en", await repository.ListModelsAsync());

        await Assert.ThrowsAsync<ModelRepositoryException>(() => repository.EnsureModelAsync("corrupt"));
        Assert.Equal(["ggml-test-model.bin"], Directory.GetFiles(cache).Select(Path.GetFileName));

        Assert.Equal(1, repository.DeleteAllCachedModels());
        Assert.Empty(Directory.GetFiles(cache));
    }
}
