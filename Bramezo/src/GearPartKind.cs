namespace Bramezo;

// The five gear kinds in inventory order (battle_799 gear quantities byte 0,
// entries 31 bytes, string table 55 indice 5271): armour, frame, engine,
// accessory, weapon. The full option menu's third row changes kind with right/left
// the row header's total.
public enum GearPartKind : byte
{
    /// <summary>
    /// Values 0..4 follow inventory order, with Weapon at 4.
    /// </summary>
    Armour,
    Frame,
    Engine,
    Accessory,
    Weapon,
}
