/*
 * Holds one gear program run: the program bytes, a cursor that reads 16-bit operands from Start
 * onward, and the running and ended flags. A read past the program throws GearProgramException.
 */
using System;

namespace Bramezo.Battle;

public sealed class GearProgramException : Exception
{
    public GearProgramException(string message) : base(message) { }
}

public sealed class GearRunFrame
{
    public byte[] Program = [];
    public int Flags;
    public int Step;
    public bool Running;
    public bool ActionEnded;
    public int Start,
               Cursor,
               Opcode,
               Argument;
    public bool Left;
    public GearController? Original,
                           Controller;

    /// <summary>
    /// Moves the cursor back to Start, so the next read begins at the instruction again.
    /// </summary>
    public void Wait()
    {
        this.Cursor = this.Start;
        this.Running = false;
    }

    public int U16()
    {
        if (this.Cursor < 0 || this.Cursor + 2 > this.Program.Length)
        {
            throw new GearProgramException(
                $"Gear program operand at 0x{this.Cursor:x} is outside " +
                $"the {this.Program.Length}-byte program (instruction 0x{this.Start:x})."
            );
        }

        // The low byte comes first, so bytes 0x34 then 0x12 give 0x1234.
        int value = this.Program[this.Cursor] | (this.Program[this.Cursor + 1] << 8);
        this.Cursor += 2;
        return value;
    }

    /// <summary>
    /// Sign-extends the value: 0xfffe gives -2.
    /// </summary>
    public int S16() => (short)this.U16();
}
