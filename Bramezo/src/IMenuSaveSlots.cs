namespace Bramezo;

// The page's slot operations (save codes battle_202 foot 0x801ec2b0,
// 0x801ed688 and 0x801eda48). Paging moves only the list cursor.
// Saving, deleting and copying report their message text.
public interface IMenuSaveSlots
{
    int Count { get; }

    bool Occupied(int slot);

    byte[] CardFile(int slot);

    /// <summary>
    /// Save, Delete and Copy each return message text rather than a success flag, so a caller has
    /// no result code to branch on.
    /// </summary>
    string SaveFromMenu(int slot);

    string Delete(int slot);

    string Copy(int source, int destination);
}
