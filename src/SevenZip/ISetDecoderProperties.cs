namespace SevenZip;

/// <summary>
/// Takes the byte array that stores the decoding properties.
/// </summary>
public interface ISetDecoderProperties
{
    /// <summary>
    /// For LZMA these are the 5 bytes before the compressed data.
    /// </summary>
    void SetDecoderProperties(byte[] properties);
}
