/*
 * Loads a tray menu bitmap from the assembly's Assets/Menu folder for one of six allowed names,
 * returning null for any other name or any load failure.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace IxleZo.Tray;

internal static class TrayMenuGlyph
{
    internal static Bitmap? Create(string kind)
    {
        if (kind is not ("mic-01" or "mic-off-01" or "settings-02" or "user" or "logout-01" or "tick-01"))
        {
            return null;
        }

        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://IxleZo.Tray/Assets/Menu/{kind}.png", UriKind.Absolute));
            // Copies the asset into memory before the asset stream is disposed at the end of the
            // try.
            var buffered = new MemoryStream();
            stream.CopyTo(buffered);
            buffered.Position = 0;
            return new Bitmap(buffered);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
