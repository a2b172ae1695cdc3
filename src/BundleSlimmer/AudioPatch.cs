using System.Collections.Generic;
using System.IO;

namespace BundleSlimmer;

/// <summary>
/// Switches the audio clips of a serialized file from Decompress On Load, which keeps the whole
/// clip as raw PCM in RAM, to Compressed In Memory.
///
/// <para>Reads serialized-file formats 17 to 22 (Unity 5.5 to 2022). The header is always big
/// endian; the metadata and the objects use the byte order the header names.</para>
/// </summary>
internal static class AudioPatch
{
    const int ClassAudioClip = 83;
    /// <summary>MonoBehaviour types carry a script hash before the type hash.</summary>
    const int ClassMonoBehaviour = 114;

    const int DecompressOnLoad = 0;
    const int CompressedInMemory = 1;

    /// <summary>
    /// Edits the serialized file that occupies size bytes from offset in data, in place.
    /// </summary>
    /// <returns>How many clips were switched; 0 for a format this does not read.</returns>
    internal static int Patch(Stream data, long offset, long size)
    {
        data.Position = offset;
        ReadU(data, 4, true); // metadata size
        ReadU(data, 4, true); // file size
        var format = ReadU(data, 4, true);
        if (format < 17) return 0;
        var dataOffset = ReadU(data, 4, true);
        var big = data.ReadByte() != 0;
        data.Position += 3; // reserved
        // From format 22 a second header with 64 bit sizes follows; its data offset is the one
        // to use.
        if (format >= 22)
        {
            ReadU(data, 4, true); // metadata size
            ReadU(data, 8, true); // file size
            dataOffset = ReadU(data, 8, true);
            data.Position += 8;
        }

        ReadString(data); // Unity version
        ReadU(data, 4, big); // target platform
        var typeTrees = data.ReadByte() != 0;
        var classIds = new int[(int)ReadU(data, 4, big)];
        for (var i = 0; i < classIds.Length; i++)
        {
            classIds[i] = (int)ReadU(data, 4, big);
            // Stripped flag, script type index, then the hashes.
            data.Position += 1 + 2 + (classIds[i] == ClassMonoBehaviour ? 32 : 16);
            if (!typeTrees) continue;
            var nodes = (int)ReadU(data, 4, big);
            var strings = (int)ReadU(data, 4, big);
            data.Position += nodes * (format >= 19 ? 32L : 24L) + strings;
            if (format >= 21)
            {
                var dependencies = (int)ReadU(data, 4, big);
                data.Position += 4L * dependencies;
            }
        }

        var clips = new List<long>();
        var objects = (int)ReadU(data, 4, big);
        for (var i = 0; i < objects; i++)
        {
            // Each entry starts on a 4 byte boundary counted from the file's start.
            data.Position = offset + ((data.Position - offset + 3) & ~3L);
            ReadU(data, 8, big); // path ID
            var start = ReadU(data, format >= 22 ? 8 : 4, big);
            ReadU(data, 4, big); // byte size
            var type = (int)ReadU(data, 4, big);
            if (classIds[type] == ClassAudioClip) clips.Add(offset + dataOffset + start);
        }

        var flipped = 0;
        foreach (var clip in clips)
        {
            // A clip starts with its name, padded to 4 bytes from the object's start, then the
            // load type.
            data.Position = clip;
            var nameLength = ReadU(data, 4, big);
            var loadType = clip + ((4 + nameLength + 3) & ~3L);
            data.Position = loadType;
            if ((int)ReadU(data, 4, big) != DecompressOnLoad) continue;
            data.Position = loadType;
            WriteI32(data, CompressedInMemory, big);
            flipped++;
        }
        return flipped;
    }

    /// <summary>Reads an unsigned number of n bytes; cast to int for a signed 32 bit field.</summary>
    static long ReadU(Stream s, int n, bool big)
    {
        long v = 0;
        for (var i = 0; i < n; i++)
        {
            var b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            v |= (long)b << 8 * (big ? n - 1 - i : i);
        }
        return v;
    }

    static void WriteI32(Stream s, int v, bool big)
    {
        for (var i = 0; i < 4; i++) s.WriteByte((byte)(v >> 8 * (big ? 3 - i : i)));
    }

    static void ReadString(Stream s)
    {
        while (s.ReadByte() > 0) { }
    }
}
