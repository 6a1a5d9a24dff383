namespace Bramezo;

/// <summary>
/// Progresses through the retail save prompt panel.  Used only as the return
/// disposition of the native save panel; none of these enumeration values
/// perform the board write.
/// </summary>
public enum SavePromptStep
{
    /// <summary>
    /// This enum is int-backed; Question is zero and is its default value.
    /// </summary>
    Question,
    Confirmation,
    Save,
    Declined,
    /// <summary>The answers SavePromptPlan.Answer gives: the prompt was cancelled, the next panel
    /// is asked for, or the slot is to be overwritten.</summary>
    Cancelled,
    ProceedRequested,
    Overwrite,
}
