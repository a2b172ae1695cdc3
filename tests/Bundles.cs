/*
 * Builds test inputs byte by byte: single-block UnityFS bundles, their path tables, filler
 * resources and little endian serialized files holding audio clips. Build packs the data and the
 * block info alike, then writes the header and flags for whichever layout a test asks of
 * Converter.Read. SerializedFile writes the fields AudioPatch.Patch reads and fills its big endian
 * header last, once the sizes are known. Unpack decodes a converted bundle back to its data so
 * tests can compare it with what they started from.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using BundleSlimmer;
using K4os.Compression.LZ4;
using SharpCompress.Compressors.LZMA;
using Xunit;

namespace BundleSlimmer.Tests;

/// <summary>Builds UnityFS bundles and serialized files for the tests.</summary>
static class Bundles
{
    /// <summary>
    /// Compression kinds as held in the low six bits of the header and block flags.
    /// </summary>
    internal const uint Stored = 0, Lzma = 1;

    /// <summary>
    /// A bundle whose data is one block of the given kind, with the block info packed the same way.
    /// </summary>
    internal static byte[] Build(byte[] data, byte[] nodes, uint kind = Lzma, uint version = 7,
        bool infoAtEnd = false, bool padding = false)
    {
        var packed = Pack(data, kind);
        var info = new MemoryStream();
        // Block info: a 16 byte hash left zero, then one block's sizes and flags.
        info.Write(new byte[16]);
        U32(info, 1);
        U32(info, (uint)data.Length);
        U32(info, (uint)packed.Length);
        info.Write(new[] { (byte)0, (byte)kind });
        info.Write(nodes);
        var packedInfo = Pack(info.ToArray(), kind);

        var o = new MemoryStream();
        o.Write(Encoding.ASCII.GetBytes("UnityFS\0"));
        U32(o, version);
        o.Write(Encoding.ASCII.GetBytes("5.x.x\02022.3.9f1\0"));
        o.Write(new byte[8]); // total size, which the patcher does not read
        U32(o, (uint)packedInfo.Length);
        U32(o, (uint)info.Length);
        // 0x40 marks block info and path table as one stream, 0x80 puts that stream after the
        // data, and 0x200 pads the start of the data to 16 bytes.
        U32(o, kind | 0x40 | (infoAtEnd ? 0x80u : 0) | (padding ? 0x200u : 0));
        // From version 7 the block info starts on a 16 byte boundary.
        if (version >= 7) Align(o);
        if (!infoAtEnd) o.Write(packedInfo);
        if (padding) Align(o);
        o.Write(packed);
        if (infoAtEnd) o.Write(packedInfo);
        return o.ToArray();
    }

    /// <summary>The path table: a serialized file (flag 4) and a resource after it.</summary>
    internal static byte[] Nodes(int serializedSize, int resourceSize)
    {
        var o = new MemoryStream();
        // Each node has a 64 bit big endian offset and size, written as a zero high word then the
        // low word, then flags and a null-ended name.
        U32(o, 2);
        foreach (var (at, size, flags, name) in new[] {
                     (0, serializedSize, 4u, "CAB-1"),
                     (serializedSize, resourceSize, 0u, "CAB-1.resS") })
        {
            U32(o, 0);
            U32(o, (uint)at);
            U32(o, 0);
            U32(o, (uint)size);
            U32(o, flags);
            o.Write(Encoding.ASCII.GetBytes(name + "\0"));
        }
        return o.ToArray();
    }

    /// <summary>Half random, half repeated text: some chunks compress and some do not.</summary>
    internal static byte[] Resource(int size, int seed = 1)
    {
        var b = new byte[size];
        // For 400 KiB (409600 bytes) the first 273066 bytes are random.
        new Random(seed).NextBytes(b.AsSpan(0, size * 2 / 3));
        var text = Encoding.ASCII.GetBytes("the quick brown fox jumps over the lazy dog ");
        for (var i = size * 2 / 3; i < size; i++) b[i] = text[i % text.Length];
        return b;
    }

    /// <summary>
    /// A little endian serialized file with an AudioClip per load type and a MonoBehaviour shaped
    /// like a clip at load type 0, after them.
    /// </summary>
    internal static byte[] SerializedFile(uint format, bool typeTrees, string name, params int[] loadTypes)
    {
        // Header room as AudioPatch reads it: 20 bytes, or 48 from format 22.
        var header = format >= 22 ? 48 : 20;
        var f = new MemoryStream();
        // BinaryWriter writes little endian, which the endianness byte at offset 16 declares by
        // staying zero.
        var w = new BinaryWriter(f);
        w.Write(new byte[header]);
        w.Write(Encoding.ASCII.GetBytes("2022.3.9f1\0"));
        w.Write(19);
        w.Write(typeTrees);
        w.Write(2);
        foreach (var classId in new[] { 83, 114 })
        {
            w.Write(classId);
            w.Write((byte)0);
            w.Write((short)-1);
            w.Write(new byte[classId == 114 ? 32 : 16]);
            if (!typeTrees) continue;
            w.Write(1);
            w.Write(5);
            // One type tree node of 32 bytes, 24 before format 19, and 5 string bytes, all zero.
            w.Write(new byte[(format >= 19 ? 32 : 24) + 5]);
            if (format >= 21) w.Write(new byte[] { 1, 0, 0, 0, 7, 0, 0, 0 });
        }
        // The appended object is the MonoBehaviour at load type 0, which AudioPatch must skip by
        // its class.
        var objects = loadTypes.Append(0).Select(t => Clip(name, t)).ToArray();
        w.Write(objects.Length);
        var start = 0;
        for (var i = 0; i < objects.Length; i++)
        {
            while (f.Position % 4 != 0) w.Write((byte)0);
            w.Write((long)i + 1);
            if (format >= 22) w.Write((long)start); else w.Write(start);
            w.Write(objects[i].Length);
            // Type index 0 is the AudioClip class, 1 the MonoBehaviour.
            w.Write(i < loadTypes.Length ? 0 : 1);
            start += objects[i].Length;
        }
        var metadata = f.Position - header;
        while (f.Position % 16 != 0) w.Write((byte)0);
        var dataOffset = f.Position;
        foreach (var o in objects) w.Write(o);

        var b = f.ToArray();
        // Filled in last, when the sizes are known, and big endian whatever the file's byte order;
        // format 22 fills the second header instead of the small header's sizes.
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(0), (uint)metadata);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), format);
        if (format < 22)
        {
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), (uint)b.Length);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(12), (uint)dataOffset);
            return b;
        }
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(20), (uint)metadata);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(24), b.Length);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(32), dataOffset);
        return b;
    }

    /// <summary>Decodes a bundle's data, with a reference LZ4 decoder for its LZ4 blocks.</summary>
    internal static byte[] Unpack(string path, out Converter.Bundle b)
    {
        using var f = File.OpenRead(path);
        b = Converter.Read(f);
        f.Position = b.DataStart;
        var data = new MemoryStream();
        // Treats every block that is not stored as LZ4 and asserts it decodes to exactly its
        // listed size.
        for (var i = 0; i < b.BlockFlags.Length; i++)
        {
            var packed = new byte[b.BlockCompressed[i]];
            f.ReadExactly(packed);
            var block = new byte[b.BlockUncompressed[i]];
            if ((b.BlockFlags[i] & 0x3F) == Stored) block = packed;
            else Assert.Equal(block.Length, LZ4Codec.Decode(packed, block));
            data.Write(block);
        }
        return data.ToArray();
    }

    /// <summary>
    /// Name length, name, zero padding to 4 bytes from the object's start, load type, then 8 filler
    /// bytes; for clip1 the load type sits at 12.
    /// </summary>
    static byte[] Clip(string name, int loadType)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(name.Length);
        w.Write(Encoding.ASCII.GetBytes(name));
        while (o.Position % 4 != 0) w.Write((byte)0);
        w.Write(loadType);
        w.Write(0xABABABABABABABABUL);
        return o.ToArray();
    }

    /// <summary>
    /// An LZMA block holds the encoder's properties, then the stream, with no size field.
    /// </summary>
    static byte[] Pack(byte[] raw, uint kind)
    {
        if (kind == Stored) return raw;
        var o = new MemoryStream();
        byte[] properties;
        using (var lzma = LzmaStream.Create(new LzmaEncoderProperties(), false, o))
        {
            lzma.Write(raw);
            properties = lzma.Properties;
        }
        return properties.Concat(o.ToArray()).ToArray();
    }

    static void U32(Stream s, uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        s.Write(b);
    }

    static void Align(Stream s)
    {
        while (s.Position % 16 != 0) s.WriteByte(0);
    }
}
