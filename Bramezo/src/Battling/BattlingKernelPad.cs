namespace Bramezo.Battling;

// SCPH-1001.BIN:0x8006A448. The kernel's cooked controller slot.
public readonly record struct BattlingKernelPad(
    ushort Pressed, ushort Repeat, byte Type0, byte Type1);
