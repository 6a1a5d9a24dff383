namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    /// <summary>
    /// The flag-word opcodes beside the branches fe 30..fe 37: fe 28..fe 2b set the mask at +2 in
    /// word 0..3 of the running actor, fe 2c..fe 2f clear it. Words 0 and 1 are the low and high
    /// halves of Flags0, words 2 and 3 those of Flags4, the same words FlagBranch tests.
    /// </summary>
    private void RegisterWords()
    {
        for (int word = 0; word < 4; word++)
        {
            // Each handler captures its own copy of the loop variable.
            int targetWord = word;
            Register(0x128 + word, vm => vm.FlagWord(targetWord, true));
            Register(0x12C + word, vm => vm.FlagWord(targetWord, false));
        }
    }

    private void FlagWord(int word, bool set)
    {
        FieldScriptEntity entity = Entity;
        uint mask = (uint)U16(2) << ((word & 1) * 16);
        if (word < 2)
            entity.Flags0 = set ? entity.Flags0 | mask : entity.Flags0 & ~mask;
        else
            entity.Flags4 = set ? entity.Flags4 | mask : entity.Flags4 & ~mask;
        // The fe page byte, the opcode and the mask word.
        Advance(4);
    }
}
