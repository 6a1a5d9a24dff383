namespace CalnoDex.World;
/// <summary>A compiled dialogue control that the host should execute.</summary>
public enum DialogueTokenKind : byte { Page, Pause, ConfirmWindow, AutoClose, ConfirmPause, Rate, CharacterDelay }
