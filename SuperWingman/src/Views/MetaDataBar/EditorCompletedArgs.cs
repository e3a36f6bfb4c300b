/*
 * Carries one text value produced when an editor completes.
 */
namespace SuperWingman.Views.MetaDataBar;

public class EditorCompletedArgs
{
    /// <summary>
    /// Null input becomes an empty string, so NewText is never null.
    /// </summary>
    public EditorCompletedArgs(string text) =>
        NewText = text ?? string.Empty;
    public string NewText { get; }
}
