/*
 * What newer .NET has and .NET Framework 4.8 (and Mono's copy of it) lacks, for the calls this
 * program makes, as extension members: double.IsFinite/Hypot, Environment.TickCount64,
 * Task.IsCompletedSuccessfully, GC.GetGCMemoryInfo, Array.Fill, ConditionalWeakTable.AddOrUpdate,
 * TextBox.PlaceholderText and Windows Forms' ApplicationConfiguration. Control.DeviceDpi exists
 * in the reference assemblies but not in Mono, so the program reads it through ScreenDpi().
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DesktopWin;

internal static class Net48
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        public static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
    }

    static readonly Stopwatch Up = Stopwatch.StartNew();
    extension(Environment)
    {
        /// <summary>Milliseconds since this process started (only differences are used).</summary>
        public static long TickCount64 => Up.ElapsedMilliseconds;
    }

    extension(Task t)
    {
        public bool IsCompletedSuccessfully => t.Status == TaskStatus.RanToCompletion;
    }

    extension(GC)
    {
        public static GCMemory GetGCMemoryInfo() => new();
    }

    extension(Array)
    {
        public static void Fill<T>(T[] a, T v) { for (int i = 0; i < a.Length; i++) a[i] = v; }
    }

    public static void AddOrUpdate<K, V>(this ConditionalWeakTable<K, V> t, K k, V v) where K : class where V : class
    {
        lock (t) { t.Remove(k); t.Add(k, v); }
    }

    static readonly ConditionalWeakTable<TextBox, string> placeholders = new();
    extension(TextBox t)
    {
        /// <summary>Kept for the box; neither Windows Forms 4.8 nor Mono draws it.</summary>
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(t, out var s) ? s : "";
            set => placeholders.AddOrUpdate(t, value ?? "");
        }
    }

    static readonly System.Reflection.PropertyInfo? deviceDpi = typeof(Control).GetProperty("DeviceDpi");
    /// <summary>The control's DPI where Windows Forms knows it (DeviceDpi), else 96.</summary>
    public static int ScreenDpi(this Control c) => deviceDpi?.GetValue(c) is int d && d > 0 ? d : 96;
}

/// <summary>The machine's memory, as GC.GetGCMemoryInfo reports it on newer .NET.</summary>
internal readonly struct GCMemory
{
    public long TotalAvailableMemoryBytes
    {
        get
        {
            try
            {
                foreach (var l in File.ReadLines("/proc/meminfo"))
                    if (l.StartsWith("MemTotal:")) return long.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }
            catch { }
            return 0;
        }
    }
}

/// <summary>What the Windows Forms project template generates on newer .NET.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>float maths as on newer .NET (only what the program calls).</summary>
internal static class MathF
{
    public static float Round(float x) => (float)Math.Round(x);
}

/// <summary>
/// Starting another copy of this program: under Mono the process is mono itself
/// (Environment.ProcessPath is mono), so the copy starts as "mono &lt;exe&gt; args".
/// </summary>
internal static class SelfStart
{
    public static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
    /// <summary>This program's exe.</summary>
    public static string Exe => typeof(SelfStart).Assembly.Location;
    public static void Fix(ProcessStartInfo si, string exe)
    {
        if (!OnMono) return;
        si.FileName = "mono";
        si.ArgumentList.Insert(0, exe);
    }
}

/// <summary>A downloaded installer is started as a program: on Linux and macOS it needs the execute bit.</summary>
internal static class Runnable
{
    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    static extern int chmod(string path, int mode);
    public static void Mark(string path)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix) chmod(path, 0x1ED /* 0755 */);
    }
}
