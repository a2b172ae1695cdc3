/*
 * Decodes a UnityFS bundle's header and block info, unpacks every block in order into a temporary
 * raw file, and optionally patches audio inside serialized-file ranges of that file. It then
 * writes a new bundle: a placeholder header, the raw data re-cut by ChunkWriter into LZ4 or stored
 * chunks, and the LZ4-packed block list plus the unchanged node table at the end. Last, it
 * rewrites the header with the final sizes. Verify reads the result back and compares its CRC and
 * length with what ChunkWriter recorded while writing. Read must run before anything else, because
 * the Bundle it returns is what every later step walks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BundleSlimmer;

/// <summary>
/// Rewrites an LZMA compressed UnityFS bundle so that Unity reads it from disk on demand instead
/// of unpacking all of it into memory when it is loaded.
///
/// <para>An LZMA bundle is one solid 7-zip block. Unity has to decode all of it before it can
/// serve any of it, so a bundle that stores a large audio file ends up with the whole file in RAM,
/// even if only one entry is loaded. Repacking the same bytes in 128 KiB LZ4 chunks lets Unity
/// read and decompress only the chunks that are actually used.</para>
///
/// <para>UnityFS stores its sizes as big endian, and keeps the block list and the path table
/// compressed together in the block info, which is why this cannot be a plain byte copy.</para>
/// </summary>
internal static class Converter
{
    const int Chunk = 128 * 1024;

    // Bundle info flags.
    const uint FlagCompressionMask = 0x3F;
    /// <summary>
    /// When set, the compressed block info is the last bytes of the file, and the block data
    /// follows the header directly.
    /// </summary>
    const uint FlagBlocksInfoAtEnd = 0x80;
    /// <summary>
    /// When set, the data start is rounded up to a 16 byte boundary.
    /// </summary>
    const uint FlagPaddingAtStart = 0x200;

    // The rewritten bundle: LZ4 block info, combined with the path table, stored at the end.
    const uint OutFlags = 2u /*LZ4 block info*/ | 0x40u /*blocks and paths combined*/ | FlagBlocksInfoAtEnd;
    /// <summary>
    /// Block flag value written for LZ4 chunks. Decode treats kinds 2 and 3 as LZ4.
    /// </summary>
    const ushort BlockLz4 = 2;

    /// <summary>
    /// Checks only the first 8 bytes, which are the signature and its NUL terminator. A file
    /// shorter than 8 bytes returns false.
    /// </summary>
    internal static bool LooksLikeBundle(string path)
    {
        var header = new byte[8];
        using (var f = File.OpenRead(path))
        {
            return f.Read(header, 0, 8) == 8 && Encoding.ASCII.GetString(header) == "UnityFS\0";
        }
    }

    /// <summary>
    /// Parses fields in file order, so the stream must start at the bundle's first byte. It returns
    /// with the position after the block info, not at the data, so callers seek to DataStart
    /// themselves.
    /// </summary>
    internal static Bundle Read(Stream s)
    {
        var b = new Bundle();
        if (ReadString(s) != "UnityFS") throw new InvalidDataException("not a UnityFS bundle");

        b.Version = ReadU32(s);
        b.UnityVersion = ReadString(s);
        b.Revision = ReadString(s);
        // The stored total size is not used.
        ReadI64(s); // total size

        var compressedInfoSize = ReadU32(s);
        var blocksInfoSize = ReadU32(s);
        b.Flags = ReadU32(s);
        // From version 7 the header is padded to a 16 byte boundary.
        if (b.Version >= 7) Align16(s);

        var afterHeader = s.Position;
        if ((b.Flags & FlagBlocksInfoAtEnd) != 0) s.Position = s.Length - compressedInfoSize;
        // The info's compression kind comes from the header flags, and its unpacked size from
        // blocksInfoSize.
        var info = Decode(ReadExact(s, (int)compressedInfoSize), b.Flags & FlagCompressionMask, (int)blocksInfoSize);
        b.DataStart = (b.Flags & FlagBlocksInfoAtEnd) != 0 ? afterHeader : afterHeader + compressedInfoSize;
        // Example: 75 rounds up to 80, and 80 stays 80.
        if ((b.Flags & FlagPaddingAtStart) != 0) b.DataStart = (b.DataStart + 15) & ~15L;

        // The info starts with a 16 byte hash of the uncompressed data.
        var p = new MemoryStream(info) { Position = 16 };
        // Each block entry is 10 bytes: uncompressed size, compressed size, then a big-endian
        // 16-bit flags word.
        var count = (int)ReadU32(p);
        b.BlockUncompressed = new uint[count];
        b.BlockCompressed = new uint[count];
        b.BlockFlags = new ushort[count];
        for (var i = 0; i < count; i++)
        {
            b.BlockUncompressed[i] = ReadU32(p);
            b.BlockCompressed[i] = ReadU32(p);
            b.BlockFlags[i] = (ushort)(p.ReadByte() << 8 | p.ReadByte());
        }
        // Everything after the block list, starting with the node count, is kept as raw bytes so
        // it can be copied into the output unchanged.
        b.Nodes = new byte[info.Length - p.Position];
        Array.Copy(info, p.Position, b.Nodes, 0, b.Nodes.Length);
        return b;
    }

    /// <returns>A result whose Rewritten is false if the bundle needs no changes.</returns>
    internal static Result Convert(string src, string dst, bool fixAudio)
    {
        // Writes the raw data to dst + ".raw" and the new bundle to dst. The raw file is removed
        // in the finally block whether the method returns early, finishes or throws.
        var result = new Result();
        var raw = dst + ".raw";
        try
        {
            Bundle b;
            using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var r = new FileStream(raw, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20))
            {
                b = Read(input);
                result.RawSize = b.UncompressedSize;
                Unpack(b, input, r);
                // Compares the total written with the sum of the declared block sizes before any
                // of it is patched or repacked.
                if (r.Length != b.UncompressedSize)
                    throw new InvalidDataException($"data size {r.Length} != {b.UncompressedSize}");

                // Patches the raw file in place, one serialized-file range at a time. The iterator
                // runs while r is still open.
                if (fixAudio)
                    foreach (var (offset, size) in SerializedNodes(b))
                        result.ClipsFlipped += AudioPatch.Patch(r, offset, size);
            }

            // With no LZMA block and no clip changed, dst is never created and Rewritten stays
            // false.
            if (!b.HasLzma && result.ClipsFlipped == 0) return result;

            using (var r = new FileStream(raw, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var o = new FileStream(dst, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20))
            {
                // Zero sizes reserve the header's space. All fields have fixed widths, so the real
                // header written at the end is the same length and does not overwrite the data.
                WriteHeader(o, b, 0, 0, 0);
                var chunks = new ChunkWriter(o);
                // Reads the raw file 1 MiB at a time. ChunkWriter regroups the bytes into 128 KiB
                // chunks whatever the read size, and keeps a CRC of every byte.
                var copy = new byte[1 << 20];
                int n;
                while ((n = r.Read(copy, 0, copy.Length)) > 0) chunks.Write(copy, 0, n);
                // Emits the last partial chunk. Without it, up to 128 KiB - 1 trailing bytes would
                // be missing.
                chunks.Finish();

                var info = new MemoryStream();
                // Sixteen zero bytes take the hash slot that Read skips.
                info.Write(new byte[16], 0, 16);
                WriteU32(info, (uint)chunks.Blocks.Count);
                foreach (var block in chunks.Blocks)
                {
                    WriteU32(info, block.Uncompressed);
                    WriteU32(info, block.Compressed);
                    info.WriteByte((byte)(block.Flags >> 8));
                    info.WriteByte((byte)block.Flags);
                }
                info.Write(b.Nodes, 0, b.Nodes.Length);
                var rawInfo = info.ToArray();
                // The buffer is sized for LZ4's worst case, because the info is stored LZ4-packed
                // even when that makes it larger, matching the LZ4 kind in OutFlags.
                var packed = new byte[Lz4.MaxOutput(rawInfo.Length)];
                var packedSize = Lz4.Compress(rawInfo, rawInfo.Length, packed, new int[1 << 16]);
                o.Write(packed, 0, packedSize);

                // This is the total file length, which the header's size field stores.
                var end = o.Position;
                o.Position = 0;
                // The second pass overwrites the placeholder with the file size and the packed and
                // unpacked info sizes.
                WriteHeader(o, b, end, (uint)packedSize, (uint)rawInfo.Length);
                result.Checksum = chunks.Checksum;
            }
            result.Rewritten = true;
            return result;
        }
        finally
        {
            try { File.Delete(raw); } catch { }
        }
    }

    /// <summary>
    /// Block i starts at DataStart plus the compressed sizes of blocks 0 to i-1. pos is advanced
    /// before decoding, so the next seek does not depend on how much the decoder read.
    /// </summary>
    static void Unpack(Bundle b, Stream input, Stream raw)
    {
        var pos = b.DataStart;
        for (var i = 0; i < b.BlockFlags.Length; i++)
        {
            input.Position = pos;
            pos += b.BlockCompressed[i];
            var kind = b.BlockFlags[i] & FlagCompressionMask;
            // LZMA blocks stream straight from input to raw without being held whole. The first 5
            // bytes are decoder properties, so a 1000 byte block passes 995 bytes to the decoder.
            if (kind == 1)
            {
                var props = ReadExact(input, 5);
                var lzma = new SevenZip.Compression.LZMA.Decoder();
                lzma.SetDecoderProperties(props);
                lzma.Code(input, raw, b.BlockCompressed[i] - 5, b.BlockUncompressed[i], null);
            }
            else
            {
                // Stored and LZ4 blocks are read whole into memory and decoded in one call.
                var block = Decode(ReadExact(input, (int)b.BlockCompressed[i]), kind, (int)b.BlockUncompressed[i]);
                raw.Write(block, 0, block.Length);
            }
        }
    }

    /// <summary>Byte ranges of the serialized files inside the raw data.</summary>
    static IEnumerable<KeyValuePair<long, long>> SerializedNodes(Bundle b)
    {
        // The node table is a count, then per node: an i64 offset, an i64 size, u32 flags and a
        // NUL-terminated path. Only nodes with flag bit 4 are yielded.
        var p = new MemoryStream(b.Nodes);
        var count = (int)ReadU32(p);
        for (var i = 0; i < count; i++)
        {
            var offset = ReadI64(p);
            var size = ReadI64(p);
            var flags = ReadU32(p);
            ReadString(p); // path
            if ((flags & 4) != 0) yield return new KeyValuePair<long, long>(offset, size); // serialized file
        }
    }

    /// <summary>Decompress a rewritten bundle on disk and check it matches the original.</summary>
    internal static void Verify(string path, uint expectedChecksum, long expectedSize)
    {
        // Reads the rewritten bundle and decodes its blocks back to back from DataStart. Their CRC
        // and total length must equal those ChunkWriter recorded, and any LZMA block is rejected.
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        {
            var b = Read(f);
            if (b.HasLzma) throw new InvalidDataException("still LZMA");
            // Neither side applies a final inversion, so this register and ChunkWriter.Checksum
            // are compared in the same form.
            var crc = Crc.Init;
            long size = 0;
            // Read left the position after the block info, which for this layout is the file's
            // end, so the data start is sought explicitly.
            f.Position = b.DataStart;
            for (var i = 0; i < b.BlockFlags.Length; i++)
            {
                var block = Decode(ReadExact(f, (int)b.BlockCompressed[i]),
                    b.BlockFlags[i] & FlagCompressionMask, (int)b.BlockUncompressed[i]);
                crc = Crc.Update(crc, block, 0, block.Length);
                size += block.Length;
            }
            if (size != expectedSize || crc != expectedChecksum)
                throw new InvalidDataException("converted data does not match the original");
        }
    }

    /// <summary>
    /// Mirrors Read's field order. The 64-bit size is split high word first, and the flags are
    /// always OutFlags whatever the input bundle had.
    /// </summary>
    static void WriteHeader(Stream s, Bundle b, long size, uint packedInfo, uint rawInfo)
    {
        WriteString(s, "UnityFS");
        WriteU32(s, b.Version);
        WriteString(s, b.UnityVersion);
        WriteString(s, b.Revision);
        WriteU32(s, (uint)(size >> 32));
        WriteU32(s, (uint)size);
        WriteU32(s, packedInfo);
        WriteU32(s, rawInfo);
        WriteU32(s, OutFlags);
        if (b.Version >= 7)
            while (s.Position % 16 != 0) s.WriteByte(0);
    }

    /// <summary>
    /// Kind 0 returns the input array itself, kind 1 is LZMA with a 5 byte property prefix, kinds 2
    /// and 3 are LZ4, and any other kind throws.
    /// </summary>
    static byte[] Decode(byte[] packed, uint kind, int rawSize)
    {
        switch (kind)
        {
            case 0:
                return packed;
            case 1:
            {
                var lzma = new SevenZip.Compression.LZMA.Decoder();
                var props = new byte[5];
                Array.Copy(packed, props, 5);
                lzma.SetDecoderProperties(props);
                var output = new MemoryStream(rawSize);
                lzma.Code(new MemoryStream(packed, 5, packed.Length - 5), output, packed.Length - 5, rawSize, null);
                return output.ToArray();
            }
            case 2:
            case 3:
            {
                var output = new byte[rawSize];
                Lz4.Decompress(packed, 0, packed.Length, output, rawSize);
                return output;
            }
            default:
                throw new NotSupportedException("unknown bundle compression " + kind);
        }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. Running out of bytes throws
    /// instead of returning a short array.
    /// </summary>
    static byte[] ReadExact(Stream s, int n)
    {
        var b = new byte[n];
        var at = 0;
        while (at < n)
        {
            var got = s.Read(b, at, n - at);
            if (got <= 0) throw new EndOfStreamException();
            at += got;
        }
        return b;
    }

    /// <summary>
    /// Reads until a NUL byte, or until end of stream when ReadByte returns -1. Each byte becomes
    /// one char.
    /// </summary>
    static string ReadString(Stream s)
    {
        var sb = new StringBuilder();
        int c;
        while ((c = s.ReadByte()) > 0) sb.Append((char)c);
        return sb.ToString();
    }

    /// <summary>
    /// Big-endian: bytes 00 00 01 02 give 258.
    /// </summary>
    static uint ReadU32(Stream s)
    {
        var b = ReadExact(s, 4);
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    /// <summary>
    /// C# evaluates operands left to right, so the high word is read first.
    /// </summary>
    static long ReadI64(Stream s) => (long)ReadU32(s) << 32 | ReadU32(s);

    /// <summary>
    /// Rounds the absolute position up, so 45 becomes 48.
    /// </summary>
    static void Align16(Stream s) => s.Position = (s.Position + 15) & ~15L;

    static void WriteString(Stream s, string v)
    {
        var b = Encoding.ASCII.GetBytes(v);
        s.Write(b, 0, b.Length);
        s.WriteByte(0);
    }

    static void WriteU32(Stream s, uint v)
    {
        s.WriteByte((byte)(v >> 24));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    /// <summary>
    /// The three block arrays are parallel and indexed by block number.
    /// </summary>
    internal class Bundle
    {
        internal uint Version;
        internal string UnityVersion;
        internal string Revision;
        internal uint Flags;
        internal long DataStart;
        internal uint[] BlockUncompressed;
        internal uint[] BlockCompressed;
        internal ushort[] BlockFlags;
        internal byte[] Nodes;
        /// <summary>
        /// True if any block's compression kind is 1.
        /// </summary>
        internal bool HasLzma
        {
            get
            {
                foreach (var f in BlockFlags) if ((f & FlagCompressionMask) == 1) return true;
                return false;
            }
        }
        /// <summary>
        /// The sum is kept in a long so that many blocks of up to 4 GiB each cannot overflow it.
        /// </summary>
        internal long UncompressedSize
        {
            get
            {
                long t = 0;
                foreach (var n in BlockUncompressed) t += n;
                return t;
            }
        }
    }

    /// <summary>
    /// Checksum is set only when Rewritten is true. RawSize is the sum of the source bundle's block
    /// sizes.
    /// </summary>
    internal class Result
    {
        internal bool Rewritten;
        internal int ClipsFlipped;
        internal uint Checksum;
        internal long RawSize;
    }

    /// <summary>
    /// CRC-32 of the uncompressed data, used to check a rewritten bundle against the original.
    /// </summary>
    static class Crc
    {
        internal const uint Init = 0xFFFFFFFF;
        static readonly uint[] Table = MakeTable();

        /// <summary>
        /// Builds the byte table for the reflected form, shifting right eight times per entry.
        /// </summary>
        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var c = i;
                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ c >> 1 : c >> 1;
                t[i] = c;
            }
            return t;
        }

        /// <summary>
        /// Processes one byte per step through the table. The caller starts from Init and keeps
        /// passing the result back in.
        /// </summary>
        internal static uint Update(uint crc, byte[] data, int offset, int count)
        {
            for (var i = offset; i < offset + count; i++)
                crc = Table[(crc ^ data[i]) & 0xFF] ^ crc >> 8;
            return crc;
        }
    }

    struct Block
    {
        internal uint Uncompressed;
        internal uint Compressed;
        internal ushort Flags;
    }

    /// <summary>
    /// Splits the data into 128 KiB chunks and writes each one LZ4 compressed, or stored as it is
    /// if compressing does not make it smaller.
    /// </summary>
    class ChunkWriter : Stream
    {
        /// <summary>
        /// buffer holds the chunk being filled and filled counts its bytes. table is reused across
        /// chunks because Compress clears it on each call.
        /// </summary>
        readonly Stream output;
        readonly byte[] buffer = new byte[Chunk];
        readonly byte[] packed = new byte[Lz4.MaxOutput(Chunk)];
        readonly int[] table = new int[1 << 16];
        int filled;
        internal readonly List<Block> Blocks = new List<Block>();
        internal uint Checksum = Crc.Init;
        internal long Total;

        internal ChunkWriter(Stream output) => this.output = output;

        /// <summary>
        /// The checksum and Total cover every byte before chunking. Example: 300 KiB written into
        /// an empty buffer flushes two full chunks and leaves 44 KiB buffered.
        /// </summary>
        public override void Write(byte[] data, int offset, int count)
        {
            Checksum = Crc.Update(Checksum, data, offset, count);
            Total += count;
            while (count > 0)
            {
                var take = Math.Min(count, Chunk - filled);
                Buffer.BlockCopy(data, offset, buffer, filled, take);
                filled += take;
                offset += take;
                count -= take;
                if (filled == Chunk) Flush();
            }
        }

        public override void WriteByte(byte value) => Write(new[] { value }, 0, 1);

        /// <summary>
        /// Any call closes the current chunk, not only a full buffer, so each extra Flush makes a
        /// shorter block. An empty buffer writes nothing, so Finish after an exact multiple of 128
        /// KiB adds no empty block.
        /// </summary>
        public override void Flush()
        {
            if (filled == 0) return;
            var size = Lz4.Compress(buffer, filled, packed, table);
            // LZ4 is kept only when strictly smaller. Otherwise the bytes are stored with flags 0
            // and equal sizes.
            if (size < filled)
            {
                output.Write(packed, 0, size);
                Blocks.Add(new Block { Uncompressed = (uint)filled, Compressed = (uint)size, Flags = BlockLz4 });
            }
            else
            {
                output.Write(buffer, 0, filled);
                Blocks.Add(new Block { Uncompressed = (uint)filled, Compressed = (uint)filled, Flags = 0 });
            }
            filled = 0;
        }

        internal void Finish() => Flush();

        // Stream plumbing.
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Total;
        /// <summary>
        /// Position reports the bytes accepted so far. Setting it is not supported.
        /// </summary>
        public override long Position { get => Total; set => throw new NotSupportedException(); }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }
}
