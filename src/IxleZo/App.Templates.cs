using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using IxleZo.Models.TaskModels.CustomFields;

namespace IxleZo;

/// <summary>
/// What App.axaml would hold beside its resources: the icons under their keys and the data
/// templates of the custom fields, built by the App pieces that stand for the compiled markup.
/// </summary>
public partial class App
{
    private void AddIconsAndTemplates()
    {
        foreach (var icon in CompiledAvaloniaXaml.air.Icons)
            Resources[icon.Key] = icon.Value();

        // The first template whose type matches is taken, so the derived field kinds come first.
        AddTemplate<TextCustomFieldValueM>(() => (Control)XamlClosure_1.Build_23(null));
        AddTemplate<TelephoneCustomFieldValueM>(() => (Control)XamlClosure_1.Build_21(null));
        AddTemplate<BarcodeCustomFileldValueM>(() => (Control)XamlClosure_1.Build_34(null));
        AddTemplate<StringCustomFieldValueM>(() => (Control)BuildCustomFieldTextEditor(null));
        AddTemplate<IntCustomFieldValueM>(() => (Control)BuildCustomFieldTextEditorAlt(null));
        AddTemplate<FloatCustomFieldValueM>(() => (Control)BuildCustomFieldTextEditorAlt(null));
        AddTemplate<DateCustomFieldValueM>(BuildDateTimeFieldTemplate);
        AddTemplate<DateOnlyCustomFieldValueM>(BuildDateOnlyFieldTemplate);
        AddTemplate<ListCustomFieldValueM>(BuildComboboxCustomFieldView);
        AddTemplate<BoolCustomFieldValueM>(BuildCheckBoxCustomFieldView);
        AddTemplate<GroupCustomFieldValueM>(() => (Control)XamlClosure_1.Build_33(null));
        AddTemplate<CompositeCustomFieldValueM>(() => (Control)XamlClosure_1.Build_37(null));
        AddTemplate<FileCustomFieldValueM>(() => (Control)XamlClosure_1.Build_41(null));
        AddTemplate<GeometryCustomFieldValueM>(() => (Control)XamlClosure_1.Build_32(null));
        AddTemplate<DataTableCustomFieldValueM>(BuildDataTableCustomFieldView);
    }

    /// <summary>The label and, below it, the layer-object editor that batch edit shows for the field.</summary>
    private Control BuildDataTableCustomFieldView()
    {
        var root = BuildCustomFieldRoot();
        var editor = Controls.BatchEdit.Views.BatchEditV.BuildLayerObjectFieldTemplate();
        Grid.SetRow(editor, 1);
        root.Children.Add(editor);
        return root;
    }

    private void AddTemplate<T>(Func<Control> build)
    {
        DataTemplates.Add(new FuncDataTemplate<T>((_, _) => build()));
    }

    private partial class XamlClosure_1
    {
        /// <summary>One group of a composite field's values.</summary>
        public static object Build_39(IServiceProvider serviceProvider) => ((App)Current).BuildSubfieldsGroup();

        /// <summary>The files of a file field, side by side.</summary>
        public static object Build_42(IServiceProvider serviceProvider) => BuildHorizontalPanel();

        /// <summary>One file of a file field.</summary>
        public static object Build_43(IServiceProvider serviceProvider) => ((App)Current).BuildFileListEntry();
    }
}
