namespace Bramezo.Combat;

/// <summary>
/// What an installed battle event shares with combat: whether combat runs or the event holds it,
/// the camera mode, the event's variable bank and dialogue style, the end and halt requests, the
/// closing run, and what the battle leaves behind (a chained battle, a return destination, the
/// field return mode and the entry effect).
/// </summary>
public sealed class BattleCinematicState
{
    /// <summary>The event's 512-word variable bank.</summary>
    public short[] Variables { get; } = new short[512];

    /// <summary>Set once an event program is bound to the battle.</summary>
    public bool EventInstalled { get; set; }

    /// <summary>True while combat runs; false while an event call holds it.</summary>
    public bool CombatActive { get; set; } = true;

    /// <summary>1 for the scene camera, 2 for the fixed camera.</summary>
    public int CameraMode { get; set; }

    /// <summary>The dialogue window's placement and style for event messages.</summary>
    public FieldDialogueStyle Dialogue { get; set; }

    /// <summary>True once the program halted; no further call starts until a closing run.</summary>
    public bool Halted { get; private set; }

    /// <summary>True once the program halted itself (THEND); the closing run still follows.</summary>
    public bool HaltedByScript { get; private set; }

    /// <summary>True once the event asked for the battle's end (TEND); rewards are then cancelled.</summary>
    public bool EndRequested { get; private set; }

    /// <summary>Where the event's closing run stands.</summary>
    public BattleClosing Closing { get; set; }

    /// <summary>Set by UCKO: a defeat is the script's and does not end the game.</summary>
    public bool ScriptedDefeat { get; set; }

    /// <summary>Set by SKIPEND: the battle ends without its end animation.</summary>
    public bool SkipEndAnimations { get; set; }

    /// <summary>The battle queued to follow this one on victory (BTCHEIN).</summary>
    public ChainedBattle? Chain { get; set; }

    /// <summary>The entry effect the event selected for the next battle.</summary>
    public BattleEntryMode SelectedEntry { get; set; }

    /// <summary>Where the event sends the party once the battle is over.</summary>
    public FieldDestination? ReturnDestination { get; set; }

    /// <summary>How the field comes back after the battle.</summary>
    public BattleReturnMode FieldReturn { get; set; }

    /// <summary>THEND: the program stops; combat takes over once the current call ends.</summary>
    public void Halt()
    {
        Halted = true;
        HaltedByScript = true;
    }

    /// <summary>TEND: the event asks for the battle's end.</summary>
    public void RequestEnd() => EndRequested = true;

    /// <summary>
    /// Starts the closing run: the program may be called once more, even after a halt, and combat
    /// stays held until that run hands it back.
    /// </summary>
    public void BeginClosingRun()
    {
        Closing = BattleClosing.Running;
        Halted = false;
        CombatActive = false;
    }
}
