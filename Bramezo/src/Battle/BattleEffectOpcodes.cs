/*
 * Maps battle effect opcodes to handler addresses and byte lengths. Opcodes 128 and up index Main
 * from 128, the kernel side indexes Kernel from 138, and sub numbers 1..SubCount index Sub from 1.
 * Lengths come from opcode ranges, and Flow sorts each opcode into the way its handler moves the
 * strip. Lookups outside a table fall back to DefaultHandler for the main side and to 0 for the
 * kernel and sub sides, so callers must treat 0 as no handler.
 */
using System; using System.Collections.Generic;

namespace Bramezo.Battle; /// <summary>Battle effect opcodes: the handler tables of the effect
/// interpreter.</summary>
public static class BattleEffectOpcodes {
    /// <summary>The interpreter entry.</summary>
    public const uint Step=0x800C11CC;

    public const uint MainTable=0x80070C14,SubDispatch=0x800B3F04,SubTable=0x80070850,KernelDispatch=0x8001FBE4,KernelTable=0x800183D8;
    /// <summary>
    /// DefaultHandler is also the most common entry inside Main, so a BattleHandler result equal to
    /// it does not show whether the opcode was in range.
    /// </summary>
    public const uint LengthTable=0x8004FC40,DefaultHandler=0x800C1FE4;
    /// <summary>
    /// Must equal the Sub table's 107 entries; SubHandler trusts this count for its bounds check
    /// and has no other guard.
    /// </summary>
    public const int SubCount=107;

    /// <summary>
    /// KernelExit is the value that fills most Kernel slots, so comparing a KernelHandler result
    /// against it picks out the shared entry.
    /// </summary>
    public const uint KernelExit=0x80021AB8, KernelStep=0x800248D4, KernelStepTable=0x800186E0;
    public const int SubRetry=80;

    /// <summary>The efuncs that resume their own record's strip:
    /// 128, 129, 130, 133, 134, 135, 142, 152, 167, 190, 200, 212, 225, 226, 228, 250.</summary>
    public static bool KernelStepInline(int op)=>op is 128 or 129 or 130 or 133 or 134 or 135
        or 142 or 152 or 167 or 190 or 200 or 212 or 225 or 226 or 228 or 250;

    /// <summary>The length of an opcode by its range.</summary>
    public static int TableLength(int op)=>op>=128?op>=160?op>=200?op>=241?4:3:2:1:1;
    /// <summary>The length of an opcode; 190 always takes three.</summary>
    public static int Length(int op)=>op==190?3:TableLength(op);

    /// <summary>
    /// Main holds 124 entries, covering opcodes 128..251; anything below 128 or above 251 returns
    /// DefaultHandler. For example, op 130 reads Main[2], and op 252 falls past the end.
    /// </summary>
    public static uint BattleHandler(int op)=>op>=128&&op-128<Main.Length?Main[op-128]:DefaultHandler;
    /// <summary>
    /// Kernel holds 115 entries, covering opcodes 138..252; opcodes outside that span return 0
    /// rather than KernelExit, so "no entry" and "shared exit entry" stay distinguishable.
    /// </summary>
    public static uint KernelHandler(int op)=>op>=138&&op-138<Kernel.Length?Kernel[op-138]:0;
    /// <summary>
    /// Sub numbers are one-based, so sub 1 reads Sub[0] and sub 107 reads Sub[106]; 0, negatives
    /// and anything above SubCount return 0.
    /// </summary>
    public static uint SubHandler(int sub)=>sub is>=1 and<=SubCount?Sub[sub-1]:0;

    /// <summary>Sub prefixes: 195, 232, 236 and 249.</summary>
    public static bool IsSubPrefix(int op)=>op is 195 or 232 or 236 or 249;

    /// <summary>How a handler's result shapes the strip.</summary>
    public static EffectFlow Flow(int op)=>op switch
    {
        190 or < 64 => EffectFlow.Draw,
        158 => EffectFlow.Wait,
        128 or 142 or 143 => EffectFlow.End,      // script terminator
        129 => EffectFlow.Hold,
        130 => EffectFlow.Restart,
        133 => EffectFlow.Return,
        212 or 225 => EffectFlow.Jump,
        226 => EffectFlow.Call,
        228 => EffectFlow.Loop,
        248 or 250 => EffectFlow.Branch,
        251 => EffectFlow.Callback,
        _ => EffectFlow.Next,
    };

    /// <summary>
    /// Indexed by opcode minus 128. Edits must keep entries in order, because each position is an
    /// opcode.
    /// </summary>
    static readonly uint[] Main =
    {
        0x800C1DBC,0x800C1E9C,0x800C1E5C,0x800C1FE4,0x800C1FE4,0x800C1D00,0x800C1D84,0x800C1D9C,
        0x800C18EC,0x800C18DC,0x800C1FE4,0x800C1B90,0x800C1FE4,0x800C1FE4,0x800C1CBC,0x800C18FC,
        0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C18C0,0x800C1FE4,0x800C16F4,
        0x800C1E14,0x800C14F4,0x800C1528,0x800C154C,0x800C1570,0x800C14A0,0x800C188C,0x800C1FF8,
        0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C181C,0x800C1FE4,0x800C1FE4,0x800C1F2C,
        0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1BA0,0x800C1FE4,
        0x800C1FE4,0x800C1FE4,0x800C1674,0x800C1488,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C1FC8,0x800C1FE4,0x800C1390,0x800C13E4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1D4C,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C1FE4,0x800C1F08,0x800C1CC4,0x800C1420,0x800C1EE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C136C,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1488,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1A84,0x800C1FE4,0x800C1FE4,0x800C1FE4,0x800C1FE4,
        0x800C1924,0x800C1488,0x800C1D20,0x800C1454
    };

    /// <summary>
    /// Indexed by sub number minus 1; the entry count has to stay equal to SubCount.
    /// </summary>
    static readonly uint[] Sub =
    {
        0x800B4CB4,0x800B4D04,0x800B4D38,0x800B4D4C,0x800B4DA0,0x800B4DB4,0x800B4E04,0x800B4EA8,
        0x800B4C80,0x800B4BB0,0x800B4BC4,0x800B4C6C,0x800B4B9C,0x800B4B84,0x800B4B44,0x800B4ADC,
        0x800B4A0C,0x800B4A1C,0x800B4A80,0x800B4A8C,0x800B4A00,0x800B49F4,0x800B4988,0x800B4974,
        0x800B4960,0x800B48B0,0x800B489C,0x800B4888,0x800B494C,0x800B4D7C,0x800B47F8,0x800B4D90,
        0x800B4728,0x800B4758,0x800B4860,0x800B4CDC,0x800B4CF0,0x800B46AC,0x800B4698,0x800B46C0,
        0x800B46F0,0x800B4790,0x800B47C0,0x800B4684,0x800B48C4,0x800B48D8,0x800B4674,0x800B4604,
        0x800B45DC,0x800B45F0,0x800B45B8,0x800B4568,0x800B483C,0x800B4848,0x800B4558,0x800B4544,
        0x800B4EC4,0x800B451C,0x800B4828,0x800B4834,0x800B450C,0x800B44FC,0x800B481C,0x800B4874,
        0x800B4E50,0x800B4530,0x800B44F0,0x800B44B8,0x800B44D4,0x800B4478,0x800B44A4,0x800B433C,
        0x800B4BD8,0x800B4C04,0x800B4C30,0x800B4328,0x800B42DC,0x800B42F8,0x800B4280,0x800B443C,
        0x800B4490,0x800B42AC,0x800B4B14,0x800B4270,0x800B4DC4,0x800B41B8,0x800B4198,0x800B41A8,
        0x800B417C,0x800B4188,0x800B48EC,0x800B4904,0x800B491C,0x800B4934,0x800B4144,0x800B4154,
        0x800B4070,0x800B404C,0x800B4018,0x800B4008,0x800B4E38,0x800B3FF8,0x800B4350,0x800B3FA8,
        0x800B3F88,0x800B3F58,0x800B3F48
    };

    /// <summary>
    /// Sub numbers fall within 1..SubCount, including SubCount itself. The set is handed out as
    /// IReadOnlySet so callers cannot add to it through this field.
    /// </summary>
    public static readonly IReadOnlySet<int> SubUnmeasured=new HashSet<int>(){2,4,24,26,58,61,70,84,107};

    /// <summary>
    /// Indexed by opcode minus 138. The repeated value is KernelExit, so adding or removing an
    /// entry shifts every later opcode onto the wrong handler.
    /// </summary>
    static readonly uint[] Kernel =
    {
        0x80021794,0x80021AB8,0x8001FD50,0x8001FC34,0x80021AB8,0x80021AB8,0x800210F0,0x80020DE8,
        0x80020DF8,0x80020E30,0x8001FDC8,0x80021AB8,0x8001FEEC,0x80021AB8,0x80021AB8,0x80021AB8,
        0x80021AB8,0x80021AB8,0x80021AB8,0x80021AB8,0x80021AB8,0x80021AB8,0x80021958,0x800219AC,
        0x8001FF00,0x800217A4,0x80020D9C,0x80021884,0x800218DC,0x8001FDF0,0x8002176C,0x80021698,
        0x800216F4,0x80021730,0x80021644,0x80021468,0x800214D4,0x80021570,0x8001FCFC,0x80021AB8,
        0x80021AB8,0x800214AC,0x80021480,0x80021318,0x80021518,0x80021544,0x80021494,0x8001FCF0,
        0x80020F38,0x80020E14,0x800202F4,0x80021410,0x80021AB8,0x8001FEE0,0x80020158,0x800201F0,
        0x80021AB8,0x80021AB8,0x800215B8,0x8001FCAC,0x8001FC54,0x80021AB8,0x80021AB8,0x8001FC78,
        0x80021AB8,0x80021AB8,0x8001FD2C,0x8001FF0C,0x8001FFC0,0x8002008C,0x80020D68,0x80020BB0,
        0x80020BE8,0x80020D68,0x80021AB8,0x80020BE8,0x80020C50,0x80020C74,0x80020C9C,0x80020CC4,
        0x80020CE8,0x80020D0C,0x80020D34,0x80020D68,0x80020D68,0x80020DB4,0x80021440,0x80021AB8,
        0x80021AB8,0x80021AB8,0x80021AB8,0x80020C20,0x80020DCC,0x80021340,0x80021AB8,0x80021374,
        0x800213A8,0x800213DC,0x80021AB8,0x80021A44,0x80021A60,0x80021AA0,0x80021AB8,0x80020F4C,
        0x80020FC8,0x80021AB8,0x80021AB8,0x80021140,0x800211DC,0x80021278,0x80021AB8,0x80021AB8,
        0x80021AB8,0x80021AB8,0x8001FE64
    };
}
