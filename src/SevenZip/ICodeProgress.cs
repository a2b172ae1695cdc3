/*
 * A coder reports processed input and output byte counts through this callback. Converter passes
 * null.
 */
namespace SevenZip;

public interface ICodeProgress
{
    void SetProgress(long inSize, long outSize);
}
