/*
 * Puts a transcript on the clipboard and pastes it into whatever has focus, trying one route after
 * another until one works. InjectAsync copies through the Avalonia window clipboard first and
 * falls back to wl-copy, xclip or xsel. After a short pause it pastes through a PowerShell helper
 * under WSL, the built-in X11 path when DISPLAY is set, or wtype and then ydotool on Wayland. Run
 * turns each external tool launch into a plain pass or fail, and a failure to copy or to find a
 * paste route surfaces as TextInjectionException.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Dictation.Core.Ports;
using IxleZo.Dictation.Diagnostics;

namespace Dictation.Input;

/// <summary>Copies text with Avalonia and sends Ctrl+V to the focused application.</summary>
public sealed class LinuxTextInjector : ITextInjector
{
    /// <summary>
    /// Null or empty text returns before the platform check, so it is a no-op even off Linux.
    /// </summary>
    public async Task InjectAsync(string text, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (!OperatingSystem.IsLinux())
        {
            throw new TextInjectionException("Linux paste is only available on Linux.");
        }

        // Because of the short-circuit, the command-line clipboard tools run only when the
        // Avalonia clipboard is unavailable or throws.
        if (!await AvaloniaClipboard.TrySetTextAsync(text).ConfigureAwait(false) &&
            !TryProcessClipboard(text))
        {
            throw new TextInjectionException("Could not copy the transcript to the clipboard.");
        }

        // Give the clipboard a moment to land before the keystroke.
        await Task.Delay(50, ct).ConfigureAwait(false);

        var wsl = IsWsl();
        // The WSL helper runs only when a WSL variable is set, and a false result from it falls
        // through to the X11 and Wayland routes below.
        var wslPasted = wsl && await WslPaste.TrySendCtrlVAsync(text, ct).ConfigureAwait(false);
        if (wslPasted)
        {
            DictationFileLog.Info("Dictation: pasted via Windows input chars={0}", text.Length);
            return;
        }

        // DISPLAY is tested before WAYLAND_DISPLAY, so a session that exposes both pastes through
        // X11 and never reaches wtype or ydotool.
        if (HasDisplay("DISPLAY"))
        {
            X11Paste.SendCtrlV();
            DictationFileLog.Info("Dictation: pasted via X11 chars={0}", text.Length);
            return;
        }

        if (HasDisplay("WAYLAND_DISPLAY"))
        {
            // ydotool runs only if wtype is missing, times out or exits non-zero.
            if (Run("wtype", "-M ctrl -k v -m ctrl", stdin: null) ||
                Run("ydotool", "key 29:1 47:1 47:0 29:0", stdin: null))
            {
                return;
            }

            throw new TextInjectionException(
                "Pasting on Wayland needs wtype or ydotool. X11 paste is built in when DISPLAY is set.");
        }

        throw new TextInjectionException("No display server is available to paste the transcript.");
    }

    /// <summary>
    /// The text reaches each tool on standard input. For copying, wl-copy is preferred, which is
    /// the reverse of the paste order, and xsel runs only when xclip fails. The method returns
    /// false when neither display variable is set.
    /// </summary>
    private static bool TryProcessClipboard(string text)
    {
        if (HasDisplay("WAYLAND_DISPLAY") && Run("wl-copy", string.Empty, text))
        {
            return true;
        }

        return HasDisplay("DISPLAY") &&
               (Run("xclip", "-selection clipboard", text) ||
                Run("xsel", "--clipboard --input", text));
    }

    /// <summary>
    /// The process counts as WSL when either WSL_DISTRO_NAME or WSL_INTEROP is non-empty.
    /// </summary>
    private static bool IsWsl()
    {
        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WSL_DISTRO_NAME")) ||
               !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WSL_INTEROP"));
    }

    private static bool HasDisplay(string variable)
    {
        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable));
    }

    /// <summary>
    /// Reports true only when the tool starts, takes any stdin and exits with code 0 within four
    /// seconds. A missing executable raises Win32Exception or FileNotFoundException, and both
    /// become false.
    /// </summary>
    private static bool Run(string file, string args, string? stdin)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, args)
            {
                RedirectStandardInput = stdin is not null,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            if (process is null)
            {
                return false;
            }

            // Closing stdin gives tools that read to end of input their EOF, so they can exit.
            if (stdin is not null)
            {
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
            }

            // A tool still running after 4000 ms has its process tree killed and counts as failed.
            // Kill errors are ignored because the result is false either way.
            if (!process.WaitForExit(4000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Ignore.
                }

                return false;
            }

            return process.ExitCode == 0;
        }
        catch (Exception ex) when (
            ex is Win32Exception or FileNotFoundException)
        {
            return false;
        }
    }
}

internal static class WslPaste
{
    /// <summary>
    /// The script reads one line from stdin as a window title and the rest as the text, then sets
    /// the Windows clipboard itself. It looks for a visible window whose title equals or contains
    /// the given one, also trying it with a leading asterisk added or removed, and focuses it by
    /// briefly attaching to the foreground thread's input. After 250 ms it sends the keys whether
    /// or not a window was found, then prints the handle and focus result for logging.
    /// </summary>
    private const string Script = @"$ErrorActionPreference = 'Stop'
$title = [Console]::In.ReadLine()
$text = [Console]::In.ReadToEnd()
Add-Type -AssemblyName System.Windows.Forms
[System.Windows.Forms.Clipboard]::SetText($text)
Add-Type -TypeDefinition @'
using System;
using System.Text;
using System.Runtime.InteropServices;
public static class DictationWin {
  public delegate bool EnumProc(IntPtr h, IntPtr l);
  [DllImport(""user32.dll"")] public static extern bool EnumWindows(EnumProc cb, IntPtr l);
  [DllImport(""user32.dll"", CharSet=CharSet.Unicode)] public static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
  [DllImport(""user32.dll"")] public static extern bool IsWindowVisible(IntPtr h);
  [DllImport(""user32.dll"")] public static extern bool SetForegroundWindow(IntPtr h);
  [DllImport(""user32.dll"")] public static extern bool ShowWindow(IntPtr h, int n);
  [DllImport(""user32.dll"")] public static extern IntPtr GetForegroundWindow();
  [DllImport(""user32.dll"")] public static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
  [DllImport(""user32.dll"")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
  [DllImport(""kernel32.dll"")] public static extern uint GetCurrentThreadId();
  [DllImport(""user32.dll"")] public static extern void keybd_event(byte vk, byte scan, int flags, int extra);
  public static IntPtr Find(string title) {
    IntPtr found = IntPtr.Zero;
    var alt = title.StartsWith(""*"") ? title.Substring(1) : ""*"" + title;
    EnumWindows((h, l) => {
      if (!IsWindowVisible(h)) return true;
      var sb = new StringBuilder(512);
      GetWindowText(h, sb, sb.Capacity);
      var t = sb.ToString();
      if (t.Length == 0) return true;
      if (string.Equals(t, title, StringComparison.Ordinal) || string.Equals(t, alt, StringComparison.Ordinal) || t.IndexOf(title, StringComparison.Ordinal) >= 0 || t.IndexOf(alt, StringComparison.Ordinal) >= 0) {
        found = h;
        return false;
      }
      return true;
    }, IntPtr.Zero);
    return found;
  }
  public static bool Focus(IntPtr hwnd) {
    if (hwnd == IntPtr.Zero) return false;
    var foreground = GetForegroundWindow();
    var foregroundThread = GetWindowThreadProcessId(foreground, IntPtr.Zero);
    var thisThread = GetCurrentThreadId();
    var attached = false;
    if (foregroundThread != 0 && foregroundThread != thisThread)
      attached = AttachThreadInput(foregroundThread, thisThread, true);
    ShowWindow(hwnd, 9);
    var ok = SetForegroundWindow(hwnd);
    if (attached)
      AttachThreadInput(foregroundThread, thisThread, false);
    return ok;
  }
  public static void Paste() {
    foreach (var vk in new byte[] { 0x10, 0x11, 0x12, 0x5B }) keybd_event(vk, 0, 2, 0);
    keybd_event(0x11, 0, 0, 0);
    keybd_event(0x56, 0, 0, 0);
    System.Threading.Thread.Sleep(40);
    keybd_event(0x56, 0, 2, 0);
    keybd_event(0x11, 0, 2, 0);
  }
}
'@
$hwnd = [IntPtr]::Zero
$focused = $false
if ($title) { $hwnd = [DictationWin]::Find($title) }
if ($hwnd -ne [IntPtr]::Zero) { $focused = [DictationWin]::Focus($hwnd) }
Start-Sleep -Milliseconds 250
[DictationWin]::Paste()
Write-Output (""hwnd="" + $hwnd.ToInt64() + "" focused="" + $focused)";

    /// <summary>Copies the transcript from Linux and pastes it into the Windows foreground app.</summary>
    public static async Task<bool> TrySendCtrlVAsync(string text, CancellationToken ct)
    {
        // The standard path under the /mnt/c mount is used when it exists; otherwise
        // powershell.exe is resolved through PATH.
        var powershell = File.Exists(
            "/mnt/c/Windows/System32/WindowsPowerShell/v1.0/powershell.exe")
            ? "/mnt/c/Windows/System32/WindowsPowerShell/v1.0/powershell.exe"
            : "powershell.exe";
        // -EncodedCommand takes Base64 of UTF-16LE, which is what Encoding.Unicode produces, so
        // the script needs no command-line quoting.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(Script));
        try
        {
            var startInfo = new ProcessStartInfo(
                powershell,
                "-NoProfile -EncodedCommand " + encoded)
            {
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // A null title becomes an empty first line, and the script then skips the window
            // search and pastes into whatever is already in front.
            var title = LinuxPasteTarget.Title ?? string.Empty;
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // This write order must match the script: the first line is the title and everything
            // after it is the text. Newlines in the text are fine, but a newline in the title
            // would push the rest of the title into the text.
            await process.StandardInput.WriteLineAsync(title.AsMemory(), ct).ConfigureAwait(false);
            await process.StandardInput.WriteAsync(text.AsMemory(), ct).ConfigureAwait(false);
            // Closing stdin lets the script's ReadToEnd return.
            process.StandardInput.Close();
            // Both pipes start draining before the wait, so a full output buffer cannot stall the
            // child.
            var stderrTask = process.StandardError.ReadToEndAsync(ct);
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                // If the eight-second cap fires, the process tree is killed and the method returns
                // false. Cancellation of the caller's own token is not caught and propagates.
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return false;
            }

            var stderr = await stderrTask.ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            DictationFileLog.Info("Dictation: Windows paste target=\"{0}\" {1}", title ?? "", stdout.Trim());
            // A non-zero exit is logged with its stderr and returns false, so InjectAsync falls
            // back to X11 or Wayland.
            if (process.ExitCode != 0)
            {
                DictationFileLog.Warning("Dictation: Windows paste failed: {0}", stderr.Trim());
                return false;
            }

            return true;
        }
        catch (Exception ex) when (
            ex is Win32Exception or FileNotFoundException or InvalidOperationException)
        {
            // A launch failure is logged and reported as false instead of being thrown.
            DictationFileLog.Warning("Dictation: Windows paste failed: {0}", ex.Message);
            return false;
        }
    }
}

internal static class AvaloniaClipboard
{
    public static async Task<bool> TrySetTextAsync(string text)
    {
        // Uses the main window, or the first open window when there is none. Outside a classic
        // desktop lifetime, or with no window, the clipboard is null and the method returns false.
        var window = (Application.Current?.ApplicationLifetime as
            IClassicDesktopStyleApplicationLifetime)?.MainWindow
            ?? (Application.Current?.ApplicationLifetime as
                IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault();
        var clipboard = window?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        try
        {
            // The clipboard is set on the UI thread: directly when already on it, otherwise
            // marshalled through InvokeAsync. Any error returns false so the caller can try the
            // command-line tools.
            if (Dispatcher.UIThread.CheckAccess())
            {
                await clipboard.SetTextAsync(text).ConfigureAwait(false);
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() => clipboard.SetTextAsync(text)).ConfigureAwait(false);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
