/*
 * Turns a gzip-compressed STEP or IGES upload into the bytes a native reader writes, and reuses
 * earlier answers from a disk cache. Read unpacks the file, derives a cache key from its content
 * and format, and returns a cached answer when one exists. Otherwise, under a single lock, it
 * writes the file into a fresh temp folder and runs the reader process on it. It then stores the
 * answer in the cache and prunes stale entries. The constructor creates the cache folder, so Read
 * can assume it exists.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace DesktopWin;

/// <summary>
/// Opens a STEP or IGES file with a bundled OpenCASCADE reader and brings its answer back.
///
/// One run gets one file and writes one answer somewhere no other run is looking.
/// A second file waits at a lock. Two readers never fight over the same temp path.
///
/// The answer cache is keyed on the exact bytes of the file, so one successful read
/// serves the next request for the same file.
/// </summary>
public sealed class OcctEngine
{
    private readonly string cacheDir;
    /// <summary>
    /// Cache hits return before this lock is taken, so only fresh reads wait on it.
    /// </summary>
    private readonly object one = new();

    public sealed class NotModel : Exception
    {
        public NotModel() : base("That isn't a STEP or IGES file.") { }
    }

    public OcctEngine(string cache)
    {
        cacheDir = Path.Combine(cache, "occt");
        Directory.CreateDirectory(cacheDir);
    }

    private static string Binary =>
        Path.Combine(AppContext.BaseDirectory, "occt-read.exe");

    public bool Available => File.Exists(Binary);

    /// <summary>
    /// Returns the answer and whether it came out of the cache. Throws NotModel when
    /// the file can't be unpacked, is too short, or the reader rejects it.
    /// </summary>
    public (byte[] answer, bool fromCache, int ms) Read(byte[] gz, bool iges)
    {
        if (!Available) throw new InvalidOperationException("The native 3D reader isn't in this app.");

        byte[] file;
        try
        {
            using var back = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
            using var kept = new MemoryStream();
            back.CopyTo(kept);
            file = kept.ToArray();
        }
        catch { throw new NotModel(); }

        if (file.Length < 16) throw new NotModel();

        // The key is the lowercase hex SHA-1 of the unpacked bytes plus the format, for example
        // forty hex digits followed by "-step". The same bytes opened as STEP and as IGES get
        // separate entries.
        var key = Convert.ToHexString(SHA1.HashData(file)).ToLowerInvariant() + (iges ? "-iges" : "-step");
        var hit = Path.Combine(cacheDir, key + ".bin");
        if (File.Exists(hit))
        {
            // Touching the write time marks the entry as used, so Sweep counts thirty days from
            // the last hit. If touching or reading fails, the file is read fresh.
            try { File.SetLastWriteTimeUtc(hit, DateTime.UtcNow); return (File.ReadAllBytes(hit), true, 0); }
            catch { /* read it fresh below */ }
        }

        lock (one)
        {
            var work = Path.Combine(Path.GetTempPath(), "occt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var input = Path.Combine(work, iges ? "model.igs" : "model.step");
                var output = Path.Combine(work, "answer.bin");
                File.WriteAllBytes(input, file);

                var clock = Stopwatch.StartNew();
                var psi = new ProcessStartInfo(Binary)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppContext.BaseDirectory,
                };
                psi.ArgumentList.Add(input);
                psi.ArgumentList.Add(output);
                if (iges) psi.ArgumentList.Add("--iges");

                using var child = Process.Start(psi)!;
                var said = child.StandardError.ReadToEndAsync();
                // Both pipes are drained so the reader can't stall on a full buffer, and stderr is
                // kept for the error message.
                child.StandardOutput.ReadToEndAsync();
                // Waits 900,000 ms (fifteen minutes), then kills the reader along with any
                // processes it started.
                if (!child.WaitForExit(900_000))
                {
                    try { child.Kill(entireProcessTree: true); } catch { }
                    throw new Exception("The 3D reader took too long.");
                }
                // Exit code 2 is taken as the reader rejecting the file.
                if (child.ExitCode == 2) throw new NotModel();
                if (child.ExitCode != 0 || !File.Exists(output))
                    throw new Exception("The 3D reader stopped: " + (said.Result ?? "").Trim());

                var answer = File.ReadAllBytes(output);
                var ms = (int)clock.ElapsedMilliseconds;
                // A failed cache write is ignored, and the answer is still returned.
                try { File.WriteAllBytes(hit, answer); } catch { }
                Sweep();
                return (answer, false, ms);
            }
            finally
            {
                // Runs on success and on every throw, so temp folders don't pile up.
                try { Directory.Delete(work, true); } catch { }
            }
        }
    }

    // The cache holds full answers; anything untouched for thirty days goes.
    private void Sweep()
    {
        try
        {
            // Runs only after a fresh read, while the lock is still held. Any failure quietly ends
            // the pass, leaving the remaining files for a later sweep.
            foreach (var f in Directory.GetFiles(cacheDir))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-30)) File.Delete(f);
        }
        catch { }
    }
}
