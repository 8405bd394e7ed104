// Stand-in for the Windows shell: there are no Explorer windows on this machine to close.
namespace Welletec.Pilot.VisualElements.Tools
{
    public static class Explorer
    {
        public static void Close(string path)
        {
        }
    }
}
