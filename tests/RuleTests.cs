/*
 * Tests single rules apart from a full run: Converter.Read on each header layout, the Lz4 codec
 * against the K4os reference decoder, Converter.Verify's refusals, and AudioPatch.Patch on each
 * serialized-file format. Inputs come from Bundles.
 */
using System;
using System.IO;
using System.Linq;
using K4os.Compression.LZ4;
using Xunit;

namespace BundleSlimmer.Tests;

/// <summary>The rules the jobs rest on: bundle layouts, LZ4 chunks, the check and the clip patch.</summary>
public class RuleTests
{
    [Theory]
    [InlineData(6u, false, false)] // no 16 byte alignment
    [InlineData(7u, false, false)]
    [InlineData(7u, true, false)] // block info at the end
    [InlineData(6u, false, true)] // padding before the data
    [InlineData(7u, false, true)]
    public void Read_finds_the_data_in_each_header_layout(uint version, bool infoAtEnd, bool padding)
    {
        var data = Bundles.Resource(1000);
        // A path table whose serialized file is empty and whose resource is the 1000 bytes.
        var nodes = Bundles.Nodes(0, 1000);
        var bundle = Bundles.Build(data, nodes, Bundles.Stored, version, infoAtEnd, padding);

        var b = Converter.Read(new MemoryStream(bundle));

        Assert.Equal(new[] { 1000u }, b.BlockUncompressed);
        Assert.Equal(nodes, b.Nodes);
        Assert.Equal(data, bundle.Skip((int)b.DataStart).Take(1000));
    }

    [Theory]
    [InlineData("long runs")]
    [InlineData("short matches")]
    [InlineData("incompressible")]
    [InlineData("tiny")]
    public void Lz4_chunks_decode_with_a_reference_decoder(string input)
    {
        var random = new Random(3);
        // Long runs hold each byte value for 3000 bytes; short matches mix about one random byte
        // in three with "abcab"; tiny is 9 random bytes.
        var src = new byte[input == "tiny" ? 9 : 128 * 1024];
        if (input == "incompressible" || input == "tiny") random.NextBytes(src);
        for (var i = 0; input == "long runs" && i < src.Length; i++) src[i] = (byte)(i / 3000);
        for (var i = 0; input == "short matches" && i < src.Length; i++)
            src[i] = random.Next(3) == 0 ? (byte)random.Next(256) : (byte)"abcab"[i % 5];

        var packed = new byte[Lz4.MaxOutput(src.Length)];
        // The packed buffer is sized by MaxOutput; the last argument is a scratch table of 1 << 16
        // ints.
        var size = Lz4.Compress(src, src.Length, packed, new int[1 << 16]);

        var reference = new byte[src.Length];
        Assert.Equal(src.Length, LZ4Codec.Decode(packed, 0, size, reference, 0, reference.Length));
        Assert.Equal(src, reference);
        var own = new byte[src.Length];
        Lz4.Decompress(packed, 0, size, own, src.Length);
        Assert.Equal(src, own);
    }

    [Fact]
    public void Verify_refuses_data_that_does_not_match()
    {
        var dir = Directory.CreateTempSubdirectory("slimmer-").FullName;
        try
        {
            var src = Path.Combine(dir, "a.bundle");
            var dst = src + ".slimming";
            File.WriteAllBytes(src, Bundles.Build(Bundles.Resource(300 * 1024), Bundles.Nodes(0, 300 * 1024)));
            // Converts the LZMA bundle; Verify passes with the checksum and raw size Convert
            // returned.
            var r = Converter.Convert(src, dst, false);
            Converter.Verify(dst, r.Checksum, r.RawSize);

            // A wrong size, an unconverted file and one flipped byte each throw
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Converter.Verify(dst, r.Checksum, r.RawSize - 1));
            Assert.Throws<InvalidDataException>(() => Converter.Verify(src, r.Checksum, r.RawSize)); // still LZMA
            var bytes = File.ReadAllBytes(dst);
            bytes[1000] ^= 0xFF; // inside the first chunk, stored as it is
            File.WriteAllBytes(dst, bytes);
            Assert.Throws<InvalidDataException>(() => Converter.Verify(dst, r.Checksum, r.RawSize));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData(17u, false, "clip", 0, 1)]
    [InlineData(18u, true, "clip", 0, 1)] // 24 byte type tree nodes
    [InlineData(21u, true, "clip1", 0, 1)] // type dependencies; a name that needs padding
    [InlineData(22u, true, "ab", 6, 1)] // the second header and 64 bit byte starts; not at offset 0
    [InlineData(16u, false, "clip", 0, 0)] // a format it does not read
    public void AudioPatch_switches_only_clips_at_decompress_on_load(uint format, bool typeTrees, string name, int at, int switched)
    {
        // Clips at 0, 1 and 2 plus the MonoBehaviour at 0; only the first clip may switch, so one
        // switch for each format read.
        var file = Bundles.SerializedFile(format, typeTrees, name, 0, 1, 2);
        // The file sits at offset at with 5 bytes after it; at 6 the entries line up only when 4
        // byte alignment counts from the file's start.
        var data = new MemoryStream(new byte[at].Concat(file).Concat(new byte[5]).ToArray());

        Assert.Equal(switched, AudioPatch.Patch(data, at, file.Length));

        var expected = switched > 0 ? Bundles.SerializedFile(format, typeTrees, name, 1, 1, 2) : file;
        Assert.Equal(new byte[at].Concat(expected).Concat(new byte[5]), data.ToArray());
    }
}
