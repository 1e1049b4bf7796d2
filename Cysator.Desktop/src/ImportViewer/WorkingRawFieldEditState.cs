/*
 * Tracks one editor field's text and whether the user, rather than code, changed it; CanApply is
 * true only after a user edit has been recorded. Code that sets the control's text wraps it in
 * Begin/EndProgrammaticUpdate so the resulting OnTextChanged is ignored. The Reset methods reload
 * the text and clear the dirty flag.
 */
using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

/// <summary>Per-field programmatic vs user-edited (dirty) authority.</summary>
public sealed class WorkingRawFieldEditState
{
    bool _programmatic;
    bool _userEdited;

    public string EditorText { get; private set; } = string.Empty;
    public bool CanApply => _userEdited;

    public void BeginProgrammaticUpdate() => _programmatic = true;
    public void EndProgrammaticUpdate() => _programmatic = false;

    public void ResetFromWorkingField(WorkingFieldPresence presence, string? currentRaw)
    {
        // A null raw always yields empty text, whatever the presence.
        EditorText = presence == WorkingFieldPresence.Missing && currentRaw is null
            ? string.Empty
            : currentRaw ?? string.Empty;
        _userEdited = false;
    }

    public void ResetCleared()
    {
        EditorText = string.Empty;
        _userEdited = false;
    }

    public void OnTextChanged(string? text)
    {
        if (_programmatic)
            return;
        var next = text ?? string.Empty;
        // Before the first edit, a change that matches the current text does not mark the field
        // dirty. Once dirty, every change is stored, even one that returns to the old text.
        if (!_userEdited && string.Equals(next, EditorText, StringComparison.Ordinal))
            return;
        EditorText = next;
        _userEdited = true;
    }
}
