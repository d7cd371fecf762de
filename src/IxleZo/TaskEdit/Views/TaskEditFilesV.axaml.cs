using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
namespace IxleZo.TaskEdit.Views;

public partial class TaskEditFilesV :
    UserControl
{
    public TaskEditFilesV()
    { InitializeComponent(); }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent([global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode",
            Justification = "Calls the generated method which is AOT compatible.")] bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var scope = this.FindNameScope();
        this.PhotosBox = scope?.Find<ListBox>("PhotosBox");
        this.StatToggle = scope?.Find<Avalonia.Controls.Primitives.ToggleButton>("StatToggle");
        this.StatPopup = scope?.Find<Avalonia.Controls.Primitives.Popup>("StatPopup");
        this.FilesBox = scope?.Find<ListBox>("FilesBox");
        this.AudiosBox = scope?.Find<ListBox>("AudiosBox");
        this.VideosBox = scope?.Find<ListBox>("VideosBox");
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal ListBox? PhotosBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal Avalonia.Controls.Primitives.ToggleButton? StatToggle;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal Avalonia.Controls.Primitives.Popup? StatPopup;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal ListBox? FilesBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal ListBox? AudiosBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal ListBox? VideosBox;
}
