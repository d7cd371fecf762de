using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CerebellumRestLib;

namespace IxleZo.Controls.BatchEdit.Views;

public partial class BatchEditV:Window
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal global::Avalonia.Controls.Window batchEditView;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal global::Avalonia.Controls.CheckBox NeedChangeDeadline;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal global::Avalonia.Controls.CheckBox NeedChangeStadium;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal global::Avalonia.Controls.CheckBox NeedChangeOrg;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    internal global::Avalonia.Controls.CheckBox NeedChangePerformer;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
    {
        if (loadXaml)
        {
            PopulateLayout();
        }
        global::Avalonia.Controls.INameScope NameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        batchEditView = NameScope?.Find<global::Avalonia.Controls.Window>("batchEditView");
        NeedChangeDeadline = NameScope?.Find<global::Avalonia.Controls.CheckBox>("NeedChangeDeadline");
        NeedChangeStadium = NameScope?.Find<global::Avalonia.Controls.CheckBox>("NeedChangeStadium");
        NeedChangeOrg = NameScope?.Find<global::Avalonia.Controls.CheckBox>("NeedChangeOrg");
        NeedChangePerformer = NameScope?.Find<global::Avalonia.Controls.CheckBox>("NeedChangePerformer");
    }
}
