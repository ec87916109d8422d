// Stand-in for AvalonEdit's Folding namespace, which the main window names in a using but whose
// members nothing calls; the TextBox-based editor (see TextEditor.cs) has no folding.
namespace ICSharpCode.AvalonEdit.Folding;

internal static class FoldingManager;
