/*
 * Draws one glyph of the app's icon font by kind name, at Size pixels. Kinds the app names map to
 * their code points in the font; an unknown or empty kind draws the default glyph.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IxleZo.Controls;

public class HugeIcon : TextBlock
{
    public const string FontUri = "avares://IxleZo/Assets/Icons/Fonts/HugeIcons/hgi-stroke-rounded.ttf#Hugeicons Stroke Rounded";

    private static readonly Dictionary<string, int> CodePoints = new(StringComparer.OrdinalIgnoreCase)
    {
        ["login"] = 0xF1FF3,
        ["cancel"] = 0xF18BC,
        ["logout"] = 0xF1FFB,
        ["mic"] = 0xF211C,
    };

    public static readonly StyledProperty<string?> KindProperty =
        AvaloniaProperty.Register<HugeIcon, string?>(nameof(Kind));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<HugeIcon, double>(nameof(Size), 16);

    static HugeIcon()
    {
        KindProperty.Changed.AddClassHandler<HugeIcon>((icon, _) => icon.Apply());
        SizeProperty.Changed.AddClassHandler<HugeIcon>((icon, _) => icon.Apply());
    }

    public HugeIcon()
    {
        FontFamily = new FontFamily(FontUri);
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Apply();
    }

    public string? Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private void Apply()
    {
        FontSize = Size;
        Text = char.ConvertFromUtf32(Kind is not null && CodePoints.TryGetValue(Kind, out var code) ? code : CodePoints["login"]);
    }
}
