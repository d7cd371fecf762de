using System.Diagnostics;
using Dictation.Input;
using LorveTor.Hotkeys.Linux;
using Xunit;

namespace Dictation.Tests;

[Collection("desktop")]
public class PasteTests
{
    [Fact]
    public async Task Injector_puts_the_text_on_the_clipboard_and_sends_ctrl_v()
    {
        // A grab on Ctrl+V stands for the focused application: it sees the paste keystroke.
        using var hotkeys = new LinuxHotkeyService();
        var pasted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await hotkeys.RegisterCaptureHotkeyAsync("Ctrl+V", _ => { pasted.TrySetResult(); return Task.CompletedTask; });

        await new LinuxTextInjector().InjectAsync("dictated words", TestContext.Current.CancellationToken);

        await pasted.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);
        Assert.Equal("dictated words", TestSupport.Run("xclip", "-selection clipboard -o"));
        await hotkeys.UnregisterAllAsync();

        // The injector's xclip keeps serving the clipboard until another client owns it: take it
        // over with an xclip that ends after one paste, and paste once.
        using var owner = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -quiet -loops 1") { RedirectStandardInput = true, RedirectStandardError = true })!;
        owner.StandardInput.Close();
        await Task.Delay(300);
        TestSupport.Run("xclip", "-selection clipboard -o");
        Assert.True(owner.WaitForExit(5000));
    }
}
