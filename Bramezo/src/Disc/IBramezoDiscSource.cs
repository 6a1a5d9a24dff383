using System.Collections.Generic;

namespace Bramezo.Disc;

/// <summary>
/// An opened Bramezo (J) disc image (or its EXTRACTED equivalent): the ISO-9660
/// filesystem plus the PROT.DAT archive index, exposed as the raw byte
/// primitives the port needs. Format parsing (file catalogue, MOD models,
/// TIM textures, ...) is a separate concern that lives above this interface.
/// </summary>
public interface IBramezoDiscSource : System.IDisposable
{
    /// <summary>First 128 bytes of the SYSTEM.CNF.</summary>
    string Identifier { get; }

    /// <summary>The archive index: ascending byte offsets and original ISO
    /// sizes, one entry per file.</summary>
    IReadOnlyList<(int Offset, int Size)> Entries { get; }

    /// <summary>The directory table the disc engine loads at startup: for
    /// each of the 61 directories the entry index of its first file, negative
    /// for a directory the disc lacks.</summary>
    IReadOnlyList<short> Directories { get; }

    /// <summary>Whether an entry is XA-interleaved streamed data rather than
    /// contiguous bytes.</summary>
    bool IsStream(int index);

    /// <summary>The file's committed bytes, whole: contiguous entries as-is,
    /// XA streams demultiplexed to their form-1 committed payload.</summary>
    byte[] File(int index);

    /// <summary>
    /// The raw form of an entry. File is the call that demultiplexes XA streams, so use IsStream to
    /// tell the two cases apart.
    /// </summary>
    byte[] RawStream(int index);

    /// <summary>SCUS_942.54: the game executable.</summary>
    byte[] Executable();
}
