/*
 * Holds one damage popup: its kind and amount, world position, colour, timers, hit stage and
 * ordering values.
 */
namespace Bramezo.Combat;

public struct BattleDamagePopup
{
    public int Kind;
    public int Amount;
    public int Age;
    public long Serial;
    public long Order;
    public int X, Y, Z;
    public bool Side;
    public byte Red, Green, Blue;
    public byte Code;
    public int Timer;
    public HitStage Stage;
    public bool Active;
    public int CountWindow;
}
