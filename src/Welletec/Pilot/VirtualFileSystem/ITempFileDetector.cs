/*
 * Decides from the file name alone whether a file counts as a temp file.
 */
namespace Welletec.Pilot.VirtualFileSystem
{
    public interface ITempFileDetector
    {
        bool IsTempFile(string name);
    }
}
