/*
 * Describes field-script operations: table entries, instructions decoded at a program counter, and
 * the error raised for a failing instruction.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary; using System.Globalization; using System.Linq;
using System.Text; using System.Text.RegularExpressions; using Bramezo.Battling;

namespace Bramezo.Field;

/// <summary>
/// One operation-table entry of a field script; codes from 0x100 up are extended (fe-prefixed).
/// </summary>
public sealed record OpcodeInfo(int Code, uint Handler, int Length, OpcodeFlow Flow, int TargetOffset, Evidence Evidence, string Note)
{
    public bool Extended => Code >= 0x100;
    /// <summary>
    /// Extended codes print as fe plus the low byte, e.g. 0x1a3 as fea3; others as two hex digits.
    /// </summary>
    public string Name => Extended ? $"fe{Code & 0xff:x2}" : $"{Code:x2}";
}

public readonly record struct FieldInstruction(int Pc, OpcodeInfo Opcode, int Length)
{
    public int Code => Opcode.Code;
    /// <summary>
    /// Start of the following instruction, e.g. pc 20 and length 3 give 23.
    /// </summary>
    public int Next => Pc + Length;
}
public sealed class FieldScriptException(string reason, int pc, int code, string operands, Exception? inner = null)
    : Exception($"real field script error at pc {pc} code {(code > 0xff ? $"fe{code & 0xff:x2}" : $"0x{code:x2}")} operands [{operands}]: {reason}", inner)
{
    public int Pc { get; } = pc;
    public int Code { get; } = code;
    public string Operands { get; } = operands;
}
