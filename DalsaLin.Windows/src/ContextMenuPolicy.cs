namespace DalsaLin.Windows;

/// Which native context menu the app shows. The webview's stock menu carries navigation, saving, printing
/// and inspection items; over input or a selection only the editing verbs and the spelling items are kept.
/// Elsewhere there is nothing this window can do, so it shows none.
public static class ContextMenuPolicy
{
    /// The editing verbs kept from the stock menu, matched without regard to case.
    static readonly HashSet<string> Editing = new(StringComparer.OrdinalIgnoreCase)
    {
        "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll", "emoji",
    };

    /// Whether anything in this menu should open at all: any editing context (input focused or a
    /// selection) — nothing else has an action behind it.
    public static bool ShowMenu(bool editable, bool hasSelection) => editable || hasSelection;

    /// Whether a stock menu item survives normalization: the editing verbs are kept, spelling items are
    /// kept by their name prefix, and everything else is dropped.
    public static bool Keep(string name) => Editing.Contains(name) || name.StartsWith("spell", StringComparison.OrdinalIgnoreCase);
}
