using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// The generated service context the drawing builders create and do not read.
    /// </summary>
    public static class XamlIlContext
    {
        public class Context<T>
        {
        }
    }

    /// <summary>
    /// The client's icons (the drawings of CompiledAvaloniaXaml) under the resource keys the views
    /// look them up by.
    /// </summary>
    public partial class air
    {
        public static IReadOnlyDictionary<string, Func<object>> Icons { get; } = new Dictionary<string, Func<object>>
        {
            ["info_icon"] = () => XamlClosure_55.Build_40(null),
            ["close_grey"] = () => XamlClosure_55.Build_41(null),
            ["close_red"] = () => XamlClosure_55.Build_42(null),
            ["add_icon"] = () => XamlClosure_55.Build_31(null),
            ["deadline_image"] = () => XamlClosure_55.Build_37(null),
            ["open_task"] = () => XamlClosure_55.Build_39(null),
            ["excel_icon"] = () => XamlClosure_55.Build_53(null),
            ["mm_rotate_right"] = () => XamlClosure_55.Build_19(null),
            ["mm_rotate_left"] = () => XamlClosure_55.Build_20(null),
            ["location_icon"] = () => XamlClosure_55.Build_32(null),
            ["arrow_right_circle"] = () => XamlClosure_55.Build_36(null),
            ["toggle_on"] = () => XamlClosure_55.Build_46(null),
            ["toggle_off"] = () => XamlClosure_55.Build_41(null),
            ["phone_circle"] = () => XamlClosure_55.Build_14(null),
            ["bluetooth_beacon"] = () => XamlClosure_55.Build_50(null),
            ["newsfile_choise"] = () => XamlClosure_55.Build_43(null),
        };

        private partial class XamlClosure_55
        {
            private static XamlIlContext.Context<ResourceDictionary> CreateContext(IServiceProvider serviceProvider) => new();
        }
    }
}
