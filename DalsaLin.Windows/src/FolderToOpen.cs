namespace DalsaLin.Windows;

/// Admits the one place shell.js names a filesystem location: a folder handed back for the shell to open.
/// The page talks over the same message channel as any other content that reaches it, so the path is
/// checked: a local absolute directory, nothing reinterpretable. `Check` answers with what to open.
public static class FolderToOpen
{
    /// The validated local directory to open, or null when the path must not reach the shell.
    public static string? Check(string? path)
    {
        // Length is checked before anything parses the path.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 32000) return null;
        // UNC and device namespaces reinterpret the rest of the string as server/volume syntax: a prefix
        // check on the raw text admits whatever the system then resolves. Either separator counts, in
        // any mix, as Windows reads both alike.
        if (path.Length > 1 && path[0] is '\\' or '/' && path[1] is '\\' or '/') return null;
        if (!Path.IsPathFullyQualified(path)) return null;                                  // "", "relative", "C:thing"
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
        string full;
        // Lexical normalisation collapses "." and ".." segments, so the string returned is the one
        // that was checked.
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // Existence is tested on the normalised form. A file, or a folder that is gone, yields
        // null.
        return Directory.Exists(full) ? full : null;
    }
}
