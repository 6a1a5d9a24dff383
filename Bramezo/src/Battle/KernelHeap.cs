using System;
using System.Collections.Generic;

namespace Bramezo.Battle;

public interface IKernelHeapContents
{
    /// <summary>
    /// Names the owner in ByteAt's writer and in the messages of failed stores.
    /// </summary>
    string Name { get; }

    /// A byte of the owner's state block, or null for a byte the owner keeps
    /// no model of (the caller decides whether a read of it is fatal).
    byte? Byte(int offset);

    /// Routes a store into the owner's state block; false when that byte is unknown.
    public bool Write(int offset, byte value) => false;
}

public sealed class KernelHeapUnknownException(string message) : Exception(message);

/// The kernel's battle heap: a list of blocks, each behind a header of a next
/// address word and a flags word (the kind from bit 26, the lock bit 25, the tag in
/// bits 21..24 with 0 free and 1 the end block, and the caller in the low bits).
/// Header words are kept with the bits that are known; bytes inside allocated
/// blocks are routed to their owner, and the rest to the backing.
public sealed class KernelHeap
{
    /// <summary>
    /// Bit 31 and bit 26 set, with tag, lock and caller clear: kind 0x21, tag 0 (free).
    /// </summary>
    public const uint FreeFlags = 0x8400_0000;

    /// <summary>
    /// A tag value, not a mask: it is compared after shifting down and placed with EndTag &lt;&lt;
    /// 21.
    /// </summary>
    public const uint EndTag = 1;

    public const uint LockBit = 0x0200_0000;

    /// <summary>
    /// Bits 21..24, the four tag bits.
    /// </summary>
    public const uint TagMask = 0x01e0_0000;

    /// <summary>
    /// Header words by aligned address, each with the sequence of its store so a newer owned range
    /// can shadow it.
    /// </summary>
    private readonly Dictionary<uint, (Word Word, long Sequence)> _words = [];

    private readonly List<Span> _spans = [];

    /// <summary>
    /// One counter orders word stores and owned ranges together; the newest one covering an address
    /// decides what holds it.
    /// </summary>
    private long _sequence;

    /// The first block's data address.
    public uint First { get; private set; }

    public bool Dirty { get; private set; }

    /// <summary>
    /// When set, a failed Allocate returns 0 and Free(0) returns 1 instead of throwing.
    /// </summary>
    public bool OutOfMemoryAnswersZero { get; set; }

    public Func<uint, byte?> Backing { get; init; } = address => null;

    /// What the backing stands for, named in the messages.
    public string BackingName { get; init; } = "the memory before the heap was made";

    /// The heap sits at its nominal place, so a block's next address stands for an
    /// absolute address of the battle, which is not modelled: its bytes read as
    /// unknown and stores to them fail.
    public bool AddressesNominal { get; init; }

    /// <summary>
    /// Stamped into every allocation's tag bits, low four bits only; it stays until changed.
    /// </summary>
    public int Tag { get; set; } = 10;

    /// <summary>
    /// Stamped into the next allocation's kind bits, then put back to 0x20.
    /// </summary>
    public int Kind { get; set; } = 0x20;

    /// <summary>
    /// Aligned addresses whose word is a next address; WriteNext adds them and Write removes them.
    /// </summary>
    private readonly HashSet<uint> _nextWords = [];

    /// Builds the heap as one free block from start to an end block just below end.
    public KernelHeap(uint start, uint end, Func<uint, byte?>? backing = null)
    {
        if (backing is not null)
        {
            this.Backing = backing;
        }
        // Both bounds round down to a word: 0x1003 gives 0x1000.
        start &= ~3u;
        end &= ~3u;
        this.First = start + 8;
        // One free block up to the end header: start 0x1000 and end 0x2000 leave 0x2000 - 0x1000 -
        // 16 = 0xff0 data bytes.
        this.WriteNext(start, end);
        // The lock and caller bits stay as they were, known or not; the kind and tag bits take
        // FreeFlags' values.
        this.Write(
            start + 4,
            Keep(this.Read(start + 4), 0x021f_ffffu, FreeFlags)
        );
        Word tail = this.Read(end - 4);
        // The tag bits become 1 and known; the second Keep then sets bits 26..31 to kind 0x20.
        tail = Keep(tail, ~TagMask, EndTag << 21);
        tail = Keep(tail, 0x03ff_ffffu, 0x8000_0000);
        // The end header is the last 8 bytes below end, and its next is end itself.
        this.WriteNext(end - 8, end);
        this.Write(end - 4, tail);
        this.Tag = 10;
        this.Kind = 0x20;
    }

    private KernelHeap() { }

    /// Builds the heap from its blocks in order: each block's data address, next
    /// address and flags. The first block becomes First.
    public static KernelHeap FromBlocks(
        IEnumerable<(uint Header, uint Next, uint Flags)> blocks,
        int tag,
        bool dirty,
        Func<uint, byte?>? backing = null
    )
    {
        KernelHeap heap = new()
        {
            Tag = tag,
            Dirty = dirty,
            Backing = backing ?? (address => null),
        };
        bool first = true;
        foreach ((uint header, uint next, uint flags) in blocks)
        {
            if (first)
            {
                heap.First = header;
                first = false;
            }
            // Header is a data address; its next word sits 8 below it and its flags 4 below.
            heap.WriteNext(header - 8, next);
            heap.Write(header - 4, Word.Of(flags));
        }
        // An empty sequence has no end block, so it is refused.
        if (first)
        {
            throw new ArgumentException("A heap needs at least its end block.");
        }
        return heap;
    }

    /// <summary>
    /// Bits inside keep keep their value and knownness; the others become known and take set's
    /// bits. Bits of set inside keep are ORed into the kept value.
    /// </summary>
    private static Word Keep(Word word, uint keep, uint set) =>
        new(word.Value & keep | set, word.Known & keep | ~keep);

    public uint Next(uint header) => this.Known(header, "next");

    /// The usable bytes of a block.
    public uint Capacity(uint block) => this.Next(block - 8) - block - 8;

    /// The flags word of a header.
    public uint FlagsOf(uint header) => this.Read(header + 4).Value;

    /// <summary>
    /// The whole word must be known, or the read throws.
    /// </summary>
    private uint Known(uint header, string what)
    {
        Word word = this.Read(header);
        if (word.Known != 0xffff_ffffu)
        {
            throw new KernelHeapUnknownException(
                $"Heap header {header:x8} {what} word is not known."
            );
        }
        return word.Value;
    }

    private static int TagOf(uint flags) => (int)(flags >> 21) & 15;

    /// <summary>
    /// Only the four tag bits need be known; the rest of the flags word may be unknown.
    /// </summary>
    private int HeaderTag(uint header)
    {
        Word word = this.Read(header + 4);
        return (word.Known & TagMask) != TagMask
            ? throw new KernelHeapUnknownException(
                $"Heap header {header:x8}: the tag bits are not known."
            )
            : TagOf(word.Value);
    }

    /// Every block of the list, in order, ending at the terminal header.
    public IEnumerable<(uint Header, uint Next, uint Flags, uint Known)> Blocks()
    {
        // A loop in the next addresses throws after 100000 blocks instead of walking forever; as
        // an iterator, that throw comes during enumeration.
        uint header = this.First - 8;
        int guard = 0;
        while (guard < 100000)
        {
            Word flags = this.Read(header + 4);
            uint next = this.Next(header);
            yield return (header, next, flags.Value, flags.Known);
            if (TagOf(flags.Value) == EndTag)
            {
                yield break;
            }
            header = next - 8;
            guard++;
        }
        throw new InvalidOperationException("The heap's block list does not end.");
    }

    /// Allocates size bytes: mode 2 takes the smallest free block that fits, mode 1
    /// the last one (from its tail, or an exact fit further up), any other mode the
    /// first. A dirty heap is merged first.
    public uint Allocate(uint size, int mode, uint returnAddress, IKernelHeapContents owner)
    {
        // Keeps 21 bits of (returnAddress - 8) / 4: 0x1010 gives 0x402.
        uint caller = ((returnAddress - 8) >> 2) & 0x1fffff;
        if (this.Dirty)
        {
            // Merging first lets neighbouring free blocks count as one.
            this.Merge();
        }
        // Rounds up to a word: 5 gives 8, 0 stays 0.
        uint need = (size + 3) & ~3u;
        bool exhausted = true;
        // Mode 2's best size starts at 0x80_0000, so only a block with fewer data bytes can be
        // chosen.
        uint bestFlags = 0x0080_0000u;
        uint exactFlags = 0, preferFlags = 0, bestHeader = 0;
        // header is a data address, headerAddress its header 8 below.
        uint header = this.First, headerAddress = header - 8;
        while (this.HeaderTag(headerAddress) != 1)
        {
            if (this.HeaderTag(headerAddress) == 0)
            {
                // The block's capacity: header 0x1000 whose next is 0x1100 holds 0xf0 bytes.
                uint data = this.Next(headerAddress) - headerAddress - 16;
                // A block smaller than need wraps in uint and turns negative here, matching
                // neither branch: data 8 and need 16 give -8.
                int exact = (int)(data - need);
                // A slack of 4 cannot hold an 8-byte header, so such a block is taken whole.
                if (exact == 4 || exact == 0)
                {
                    // Other modes take the first such fit at once; mode 1 records it and keeps
                    // walking to find the last candidate.
                    if (mode != 1)
                    {
                        return this.Take(headerAddress, caller, owner, need);
                    }
                    exhausted = false;
                    exactFlags = headerAddress;
                }
                else if (exact >= 5)
                {
                    // Room for a header after need, so the block can be split.
                    exhausted = false;
                    if (mode == 1)
                    {
                        preferFlags = headerAddress;
                    }
                    else if (mode == 2)
                    {
                        // Strict < keeps the earliest of equal sizes.
                        if (data < bestFlags)
                        {
                            bestHeader = header;
                            preferFlags = headerAddress;
                            bestFlags = data;
                        }
                    }
                    else
                    {
                        return this.Split(preferFlags = headerAddress, header, need, caller, owner);
                    }
                }
            }
            header = this.Next(headerAddress);
            headerAddress = header - 8;
        }
        // Stays true only when no free block had room at all.
        if (exhausted)
        {
            return this.OutOfMemoryAnswersZero
                ? 0u
                : throw new InvalidOperationException(
                    $"80031bdc: no heap block for {size:x} bytes (mode {mode}): the fatal error 80019acc(82h)."
                );
        }
        // Only mode 2 gets here with a candidate; first-fit modes returned from the loop.
        if (mode != 1)
        {
            return this.Split(preferFlags, bestHeader, need, caller, owner);
        }
        // With no splittable block preferFlags is 0 and the exact fit wins; an exact fit at a
        // higher address also wins over splitting.
        if (preferFlags < exactFlags)
        {
            return this.Take(exactFlags, caller, owner, need);
        }
        // Mode 1 cuts from the free block's tail: header 0x1000, next 0x1100 and need 0x20 give a
        // new header at 0x10d0 with data at 0x10d8, and the free block shrinks to 0xc8 bytes.
        uint next = this.Next(preferFlags),
             tail = next - (need + 8);
        this.WriteNext(tail - 8, next);
        this.Write(tail - 4, this.Allocated(caller));
        this.WriteNext(preferFlags, tail);
        return this.Own(tail, need, owner);
    }

    /// <summary>
    /// The owned range covers the whole capacity, need plus any slack of 4.
    /// </summary>
    private uint Take(uint header, uint caller, IKernelHeapContents owner, uint need)
    {
        this.Write(header + 4, this.Allocated(caller));
        return this.Own(header + 8, this.Next(header) - header - 16, owner);
    }

    /// <summary>
    /// Header 0x1000, data 0x1008 and need 0x20 put the remainder's header at 0x1028 with the old
    /// flags and next; its data starts at 0x1030.
    /// </summary>
    private uint Split(uint header, uint data, uint need, uint caller, IKernelHeapContents owner)
    {
        uint boundary = data + need;
        Word flags = this.Read(header + 4);
        // The old next is read here, before the block's own next is overwritten below.
        this.WriteNext(boundary, this.Next(header));
        this.Write(boundary + 4, flags);
        this.WriteNext(header, boundary + 8);
        this.Write(header + 4, this.Allocated(caller));
        return this.Own(data, need, owner);
    }

    /// <summary>
    /// Kind 0x20, Tag 10 and caller 0x402 give 0x8140_0402 with the lock bit clear. Kind returns to
    /// 0x20 after each use; Tag does not.
    /// </summary>
    private Word Allocated(uint caller)
    {
        Word word = Word.Of(((uint)this.Kind << 26) | (((uint)this.Tag & 15) << 21) | caller);
        this.Kind = 0x20;
        return word;
    }

    /// <summary>
    /// Ranges are only ever added; a later word store or range over the same bytes wins by
    /// sequence.
    /// </summary>
    private uint Own(uint data, uint size, IKernelHeapContents owner)
    {
        this._spans.Add(new Span(data, data + size, owner, ++this._sequence));
        return data;
    }

    /// Frees a block: -1 when its lock bit is up, otherwise its flags become
    /// FreeFlags and the heap turns dirty.
    public int Free(uint block)
    {
        // 0 is what Allocate returns on exhaustion when OutOfMemoryAnswersZero is set.
        if (block == 0)
        {
            return this.OutOfMemoryAnswersZero
                ? 1
                : throw new InvalidOperationException(
                    "800320e8(0): the fatal error 80019acc(83h)."
                );
        }
        Word flags = this.Read(block - 4);
        // Only the lock bit must be known; the other flag bits may be unknown.
        if ((flags.Known & LockBit) == 0)
        {
            throw new KernelHeapUnknownException(
                $"800320e8({block:x8}): the lock bit is not known."
            );
        }
        if ((flags.Value & LockBit) != 0)
        {
            return -1;
        }
        // The whole flags word is replaced, dropping tag and caller; neighbouring free blocks join
        // only at the next Merge.
        this.Write(block - 4, Word.Of(FreeFlags));
        this.Dirty = true;
        return 0;
    }

    public void Lock(uint block)
    {
        Word flags = this.Read(block - 4);
        // Only the lock bit changes, and it becomes known.
        this.Write(block - 4, new Word(flags.Value | LockBit, flags.Known | LockBit));
    }

    public void Unlock(uint block)
    {
        Word flags = this.Read(block - 4);
        this.Write(block - 4, new Word(flags.Value & ~LockBit, flags.Known | LockBit));
    }

    /// Extends each free block through the free blocks after it and clears the
    /// dirty flag.
    public void Merge()
    {
        uint header = this.First - 8;
        // When the first block is the end block there is nothing to walk.
        if (this.HeaderTag(header) != 1)
        {
            while (true)
            {
                if (this.HeaderTag(header) == 0)
                {
                    uint next = this.Next(header);
                    // Swallows the whole run of following free blocks; the end block's tag 1 stops
                    // the run.
                    while (this.HeaderTag(next - 8) == 0)
                    {
                        next = this.Next(next - 8);
                        this.WriteNext(header, next);
                    }
                }
                // After a merge this skips past the swallowed blocks.
                uint advanced = this.Next(header);
                if (this.HeaderTag(advanced - 8) == 1)
                {
                    break;
                }
                header = advanced - 8;
            }
        }
        this.Dirty = false;
    }

    /// Trims a block's tail back into a free block when the remainder would hold a
    /// header; returns the block's header, or 0 when the block stays whole.
    public uint Shrink(uint block, uint size)
    {
        uint header = block - 8,
             next = this.Next(header);
        // Rounds up to a word, as Allocate does: 0x2d gives 0x30.
        size = (size + 3) & ~3u;
        // Capacity 0x40 stays whole for size 0x30 (0x40 >= 0x40); size 0x2c splits off a free
        // block of 0x40 - 0x2c - 8 = 0xc bytes.
        if (size + 16 >= next - header - 16)
        {
            return 0;
        }
        uint boundary = block + size;
        // Dirty makes the next Allocate merge the remainder with free blocks after it.
        this.Dirty = true;
        this.WriteNext(boundary, next);
        this.Write(boundary + 4, Word.Of(FreeFlags));
        this.WriteNext(header, boundary + 8);
        return header;
    }

    /// Frees every block of the list, merges, and moves the first header to a new
    /// base that keeps the old first block's next address.
    public void Restart(uint start)
    {
        uint beforeHeader = this.First - 8;
        if (this.HeaderTag(beforeHeader) != 1)
        {
            while (true)
            {
                uint next = this.Next(beforeHeader);
                // A locked block stays allocated, since Free answers -1 for it.
                this.Free(beforeHeader + 8);
                if (this.HeaderTag(next - 8) == 1)
                {
                    break;
                }
                beforeHeader = next - 8;
            }
        }
        if (this.Dirty)
        {
            this.Merge();
        }
        start &= ~3u;
        uint before = this.First;
        this.First = start + 8;
        Word flags = Keep(this.Read(start + 4), 0x021f_ffffu, FreeFlags);
        // The old first block's next is read before the stores, because start may be that same
        // header.
        uint followingNext = this.Next(before - 8);
        this.Write(start + 4, flags);
        this.WriteNext(start, followingNext);
    }

    /// Frees every block with the tag.
    public void FreeTag(int tag)
    {
        if (this.HeaderTag(this.First - 8) == 1)
        {
            return;
        }
        uint header = this.First;
        while (true)
        {
            uint nextHeader = this.Next(header - 8);
            // HeaderTag gives 0..15, so only a tag whose low byte is in that range matches.
            if (this.HeaderTag(header - 8) == (tag & 255))
            {
                this.Free(header);
            }
            header = nextHeader;
            if (this.HeaderTag(header - 8) == 1)
            {
                break;
            }
        }
    }

    private void Write(uint address, Word word)
    {
        // A fresh sequence lets the store outrank every older range covering the word.
        this._words[address] = (word, ++this._sequence);
        this._nextWords.Remove(address);
    }

    private void WriteNext(uint address, uint next)
    {
        this._words[address] = (Word.Of(next), ++this._sequence);
        this._nextWords.Add(address);
    }

    public Word Read(uint address)
    {
        long limit = long.MaxValue;
        while (true)
        {
            Span? span = this.Writer(address, limit, out Word? header);
            if (header is Word word)
            {
                return word;
            }
            // A range without an owner is passed over by searching again below its sequence.
            if (span is null or { Owner: not null })
            {
                break;
            }
            limit = span.Sequence;
        }
        // Otherwise each byte is resolved on its own: bytes 0 and 1 known give Known 0x0000ffff.
        uint value = 0, known = 0;
        for (int i = 0; i < 4; i++)
        {
            byte? got = this.ByteAt(address + (uint)i, out _);
            if (got is byte value8)
            {
                value |= (uint)value8 << (8 * i);
                known |= 0xffu << (8 * i);
            }
        }
        return new Word(value, known);
    }

    /// The newest owned range holding the address below a sequence limit, or null
    /// with the header word when a heap word store is newer (null without a header
    /// when nothing there is owned).
    private Span? Writer(uint address, long limit, out Word? header)
    {
        Span? heapOwner = null;
        for (int i = this._spans.Count - 1; i >= 0; i--)
        {
            Span candidate = this._spans[i];
            if (candidate.Sequence < limit && address >= candidate.Start && address < candidate.End)
            {
                heapOwner = candidate;
                break;
            }
        }
        header = null;
        // Words are looked up by aligned address, ranges by the exact byte; a stored word wins
        // only when newer than the newest range covering the address.
        if (
            this._words.TryGetValue(address & ~3u, out (Word Word, long Sequence) stored)
            && stored.Sequence < limit
            && stored.Sequence > (heapOwner?.Sequence ?? -1)
        )
        {
            header = stored.Word;
            return null;
        }
        return heapOwner;
    }

    public byte? ByteAt(uint address, out string writer)
    {
        int shift = ((int)address & 3) * 8;
        long seen = long.MaxValue;
        while (true)
        {
            Span? span = this.Writer(address, seen, out Word? header);
            if (header is Word word)
            {
                writer = $"heap header word {address & ~3u:x8}";
                // Under AddressesNominal a next-address byte reads as unknown even though its
                // value is stored.
                if (this.AddressesNominal && this._nextWords.Contains(address & ~3u))
                {
                    writer += " (a block's next address; the battle's absolute addresses are not modelled)";
                    return null;
                }
                uint wordBits = (word.Known >> shift) & 0xffu;
                // A byte counts only when all eight of its bits are known.
                return wordBits != 0xffu ? null : (byte)(word.Value >> shift);
            }
            if (span is null)
            {
                writer = this.BackingName;
                // The default backing answers null, so such bytes read as unknown.
                return this.Backing(address);
            }
            if (span.Owner is not null)
            {
                writer = span.Owner.Name;
                return span.Owner.Byte((int)(address - span.Start));
            }
            seen = span.Sequence;
        }
    }

    /// Stores a half-word byte by byte, each byte to whatever holds it.
    public void WriteHalf(uint address, ushort value, string writer)
    {
        // Low byte first: 0x1234 puts 0x34 at address and 0x12 at address + 1. Each byte is
        // resolved separately, so the two can land in different holders.
        for (int i = 0; i < 2; i++)
        {
            this.WriteByte(address + (uint)i, (byte)(value >> (8 * i)), writer);
        }
    }

    private void WriteByte(uint address, byte value, string writer)
    {
        int shift = ((int)address & 3) * 8;
        long limit = long.MaxValue;
        while (true)
        {
            Span? span = this.Writer(address, limit, out Word? header);
            if (header is Word word)
            {
                uint aligned = address & ~3u;
                if (this.AddressesNominal && this._nextWords.Contains(aligned))
                {
                    throw new KernelHeapUnknownException(
                        $"{writer} writes {address:x8}, a block's next address (heap header word {(address & ~3u):x8}); the battle's absolute addresses are not modelled."
                    );
                }
                // A block's next address keeps its marker across a byte store.
                bool keptNext = this._nextWords.Contains(aligned);
                // The stored byte becomes known; the word's other bytes keep their value and
                // knownness.
                this.Write(
                    aligned,
                    new Word(
                        (word.Value & ~(0xffu << shift)) | ((uint)value << shift),
                        word.Known | (0xffu << shift)
                    )
                );
                if (keptNext)
                {
                    this._nextWords.Add(aligned);
                }
                return;
            }
            if (span is null)
            {
                // Backing memory only answers reads; a store there throws.
                throw new KernelHeapUnknownException(
                    $"{writer} writes {address:x8}, which holds {this.BackingName}: that memory is not modelled."
                );
            }
            if (span.Owner is not null)
            {
                // An owner without its own Write answers false, so its bytes reject stores.
                if (
                    !span.Owner.Write((int)(address - span.Start), value)
                )
                {
                    throw new KernelHeapUnknownException(
                        $"{writer} writes {address:x8}, byte +{address - span.Start:x} in {span.Owner.Name}: those bytes are not modelled."
                    );
                }
                return;
            }
            limit = span.Sequence;
        }
    }

    /// A byte that must be known.
    public byte ReadByte(uint address, string reader)
    {
        byte? value = this.ByteAt(address, out string writer);
        return value
            ?? throw new KernelHeapUnknownException(
                $"{reader} reads {address:x8}, which holds {writer}: those bytes are not modelled."
            );
    }

    /// One heap word and the bits of it that are known.
    public readonly record struct Word(uint Value, uint Known)
    {
        /// <summary>
        /// No bit known.
        /// </summary>
        public static Word Unknown => new(0, 0);

        /// <summary>
        /// Every bit known.
        /// </summary>
        public static Word Of(uint value) => new(value, 0xffff_ffffu);
    }

    /// <summary>
    /// Start is inclusive and End exclusive; Sequence orders the range against word stores.
    /// </summary>
    private sealed class Span(uint start, uint end, IKernelHeapContents? owner, long sequence)
    {
        public readonly uint Start = start,
                             End = end;

        public readonly IKernelHeapContents? Owner = owner;

        public readonly long Sequence = sequence;
    }
}
