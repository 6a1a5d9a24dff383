/*
 * Turns camera and facing bytes into headings in steps of 512; 255 reads variable 8 or 6 instead.
 */
using System;

namespace Bramezo.Field;

/// <summary>DJ3.DAT section-6 camera and facing at FF618 80062604.</summary>
public static class FieldEntranceView
{
    public static int Heading(byte camera, Func<int, int> variable)
        => (((camera == 255 ? variable(8) : camera) + 4) & 7) << 9;

    public static ushort Facing(byte facing, Func<int, int> variable)
        => (ushort)((((facing == 255 ? variable(6) : facing) - 2) & 7) << 9 | 0x8000);
}
