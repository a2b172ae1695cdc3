/*
 * A coder reads from one stream and writes to another, given expected input and output sizes.
 */
using System.IO;

namespace SevenZip;

public interface ICoder
{
    void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress);
}
