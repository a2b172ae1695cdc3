// Replacement for the LZMA SDK's decoder, which no package registry serves: it hands the
// decoding to SharpCompress.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA;

public class Decoder : ICoder, ISetDecoderProperties
{
    byte[] properties;

    public void SetDecoderProperties(byte[] properties) => this.properties = properties;

    public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
    {
        // Left open: the caller goes on reading the same stream after this block.
        using (var lzma = LzmaStream.Create(properties, inStream, inSize, outSize, leaveOpen: true))
            lzma.CopyTo(outStream);
    }
}
