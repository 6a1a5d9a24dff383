namespace Bramezo.Battling;

/// <summary>Stage ids emitted by the virtual-clock parity tap, in
/// <c>battle_record</c> order (<c>FUN_8001ECE4</c>).</summary>
public enum BattlingStage
{
    /// <summary>Worklist <c>0x0800DD5E</c>.</summary>
    ProjectilesFirst,

    /// <summary>Worklist <c>0x0800E850</c>.</summary>
    ProjectilesSecond,

    /// <summary>Worklist <c>0x0800DAC8</c>.</summary>
    Reset,

    /// <summary>Worklist <c>0x0800DAD4</c>.</summary>
    HitsFirst,

    /// <summary>Worklist <c>0x0800E57C</c>.</summary>
    HitsSecond,

    /// <summary>After the pad reads.</summary>
    Input,

    /// <summary>After the competitive-opponent gates.</summary>
    Opponents,

    /// <summary>After the pending request processing.</summary>
    Pending,

    /// <summary>After the part-7 round phase (round 1 only).</summary>
    Round,

    /// <summary>Worklist <c>0x0800DFB4</c>.</summary>
    TimersFirst,

    /// <summary>Worklist <c>0x0800E5E0</c>.</summary>
    TimersSecond,

    /// <summary>Worklist <c>0x0801AF64</c>.</summary>
    CommandsFirst,

    /// <summary>Worklist <c>0x0801B44C</c>.</summary>
    CommandsSecond,

    /// <summary>Worklist <c>0x0800E054</c>.</summary>
    VelocityFirst,

    /// <summary>Worklist <c>0x0800E5B8</c>.</summary>
    VelocitySecond,

    /// <summary>Worklist <c>0x0801BBD4</c>.</summary>
    GroundSecond,

    /// <summary>Worklist <c>0x0801BBC8</c>.</summary>
    GroundFirst,

    /// <summary>After the push pass.</summary>
    Push,

    /// <summary>Worklist <c>0x0801CA88</c>.</summary>
    Model,

    /// <summary>Worklist <c>0x0801C16C</c>.</summary>
    AnimationFirst,

    /// <summary>Worklist <c>0x0801C390</c>.</summary>
    AnimationSecond,

    /// <summary>Worklist <c>0x0801CC58</c>.</summary>
    Replay,

    /// <summary>Worklist <c>0x0801D938</c>.</summary>
    BodyFirst,

    /// <summary>Worklist <c>0x0801D48C</c>.</summary>
    BodySecond,

    /// <summary>Worklist <c>0x0801D4D8</c>.</summary>
    EventsFirst,

    /// <summary>Worklist <c>0x0801D8F4</c>.</summary>
    EventsSecond,
}
