namespace Bramezo;

// The pad codes the menu sub-screens read (the same numbers EquipScreenState and StatusScreenState
// test as literals, and PortableMainMenu's Key constants send). Code 8 is the settle frame, no input.
public enum MenuCode
{
    /// <summary>
    /// 0 and 2 arrive from the left and right keys; screens with a second page flip pages on them.
    /// </summary>
    Circle = 0,
    Up = 1,
    Square = 2,
    Down = 3,
    Confirm = 4,
    Cancel = 5,
    /// <summary>
    /// 9 and 10 are the next and previous codes that step between party members.
    /// </summary>
    Right = 9,
    Left = 10,
}
