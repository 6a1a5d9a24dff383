namespace Bramezo;

// How a battling session is started.
public enum BattlingLaunch : byte
{
    /// <summary>
    /// Bout is zero and is the default launch.
    /// </summary>
    Bout,
    Menu,
    ScriptedBout,
}
