/*
 * Keeps one string callback per text box in a weak table, so an entry lives only as long as its
 * box and setting again replaces it.
 */
using System.Runtime.CompilerServices;

namespace DesktopWin;

// A box may carry a function that takes its typed value, kept beside the box and keyed
// by the box itself.
internal static class JobBoxExt
{
    private static readonly ConditionalWeakTable<TextBox, Action<string>> commits = new();

    public static void SetCommit(this TextBox t, Action<string> a) => commits.AddOrUpdate(t, a);

    /// <summary>
    /// Gives null when no callback was set.
    /// </summary>
    public static Action<string>? Commit(this TextBox t) => commits.TryGetValue(t, out var a) ? a : null;
}
