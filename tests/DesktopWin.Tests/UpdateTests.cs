// Updates: the signed latest.json feed on a loopback server, and a pending update found at start.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DesktopWin.Tests;

public class UpdateTests
{
    /// <summary>An "installer": a script that writes its arguments beside itself.</summary>
    static byte[] Installer(string ranFile) => Encoding.ASCII.GetBytes($"#!/bin/sh\necho \"$@\" > '{ranFile}'\n");

    /// <summary>
    /// A copy of the program whose edition names a feed on a loopback server and its key. The feed
    /// serves version 2.0.0's list, signed (or a signature over another list), and an installer that
    /// writes its arguments to Ran (or a file the list's checksum doesn't match); Asked collects the
    /// paths asked for.
    /// </summary>
    internal static (Shell S, HttpListener Http, List<string> Asked, string Ran) Feed(bool goodSignature = true, bool goodSum = true)
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var http = new HttpListener();
        int port = FreePort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var asked = new List<string>();
        var s = new Shell(JsonSerializer.Serialize(new { kind = "takeoff", updates = $"http://127.0.0.1:{port}/", updateKey = ec.ExportSubjectPublicKeyInfoPem() }));
        var ran = Path.Combine(s.Root, "installer-ran.txt");
        var setup = Installer(ran);
        var other = Encoding.UTF8.GetBytes("not the installer");
        var list = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { version = "2.0.0", notes = "Faster.", windows = new { url = "setup.exe", sha256 = Convert.ToHexString(SHA256.HashData(goodSum ? setup : other)) } }));
        var signed = goodSignature ? list : Encoding.UTF8.GetBytes("{\"version\":\"1.0.0\"}");
        var sig = Convert.ToBase64String(ec.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        _ = Task.Run(() =>
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                var path = c.Request.Url!.AbsolutePath;
                lock (asked) asked.Add(path);
                var body = path == "/latest.json" ? list : path == "/latest.json.sig" ? Encoding.ASCII.GetBytes(sig) : path == "/setup.exe" ? setup : null;
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body);
                c.Response.Close();
            }
        });
        return (s, http, asked, ran);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void Check_for_updates_installs_only_a_signed_list_and_a_matching_download(bool goodSignature, bool goodSum)
    {
        var (shell, listener, asked, ran) = Feed(goodSignature, goodSum);
        using var s = shell;
        using var http = listener;
        var log = Path.Combine(s.Root, "update.log");
        var p = s.Start(Array.Empty<string>(), new() { ["DT_WINUPD1745_TEST"] = log });
        Shell.Until(() => s.Log.Contains("resp 200 https://takeoff.desktop/"), "the page to load");
        s.FileMenu("Driven Takeoff", "u");
        if (goodSignature && goodSum)
        {
            // "Version 2.0.0 is downloading..." is acknowledged.
            s.Keys("Driven Takeoff updates", "Return");
            Shell.Until(() => File.Exists(ran), "the installer to run", 60);
            Assert.Contains("/VERYSILENT", File.ReadAllText(ran));
            Assert.True(p.WaitForExit(20000));
            Assert.Contains("2.0.0 is ready", File.ReadAllText(log));
            Assert.Contains("\"version\":\"2.0.0\"", File.ReadAllText(Path.Combine(s.Data(), "update-pending.json")));
        }
        else if (goodSum)
        {
            // The refusal is said in a box of its own; nothing is downloaded or installed.
            s.Window("Driven Takeoff updates");
            lock (asked) Assert.DoesNotContain("/setup.exe", asked);
            Assert.False(File.Exists(Path.Combine(s.Data(), "update-pending.json")));
            Assert.False(File.Exists(ran));
        }
        else
        {
            // "Downloading" is acknowledged, then "did not match its checksum" follows; nothing installed.
            var downloading = s.Window("Driven Takeoff updates");
            s.Keys("Driven Takeoff updates", "Return");
            Shell.Until(() => s.X("search", "--onlyvisible", "--name", "Driven Takeoff updates") is var w && w.Length > 0 && w != downloading, "the checksum refusal");
            lock (asked) Assert.Contains("/setup.exe", asked);
            Assert.False(File.Exists(Path.Combine(s.Data(), "update-pending.json")));
            Assert.False(File.Exists(ran));
        }
        http.Stop();
    }

    [Fact]
    public void A_pending_update_is_installed_before_the_window_opens()
    {
        using var s = new Shell();
        var ran = Path.Combine(s.Root, "installer-ran.txt");
        var setup = Path.Combine(s.Root, "Driven-Takeoff-update-2.0.0.exe");
        File.WriteAllBytes(setup, Installer(ran));
        File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(s.Data());
        File.WriteAllText(Path.Combine(s.Data(), "update-pending.json"), JsonSerializer.Serialize(new { version = "2.0.0", path = setup, tries = 1 }));
        var p = s.Start();
        // "The update didn't finish... Try again now?" is answered yes.
        s.Keys("Driven Takeoff update", "Return");
        Shell.Until(() => File.Exists(ran), "the installer to run");
        Assert.Contains("/SILENT", File.ReadAllText(ran));
        Assert.True(p.WaitForExit(20000));
        Assert.DoesNotContain("nav https://", s.Log);
        Assert.Contains("\"tries\":2", File.ReadAllText(Path.Combine(s.Data(), "update-pending.json")));
    }

    [Fact]
    public void A_newer_installed_copy_takes_over_the_launch()
    {
        using var s = new Shell("{\"kind\":\"takeoff\",\"bundle\":\"DrivenTakeoff\"}");
        var installed = Path.Combine(s.Root, "installed");
        Shell.Copy(s.Bin, installed);
        File.WriteAllText(Path.Combine(installed, "app", "VERSION"), "2.0.0");
        // The uninstall entry, in Mono's registry under the home folder.
        var key = Path.Combine(s.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "driventakeoff_is1");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"), $"<values>\n<value name=\"InstallLocation\" type=\"string\">{installed}</value>\n</values>");
        var launch = s.Start();
        Assert.True(launch.WaitForExit(30000));
        Shell.Until(() => s.Log.Contains("resp 200 https://takeoff.desktop/"), "the installed copy's window");
        var info = JsonDocument.Parse(s.Fetch("https://takeoff.desktop/__n/info").Body).RootElement;
        Assert.Equal("2.0.0", info.GetProperty("version").GetString());
    }

    static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
