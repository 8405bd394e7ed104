namespace Welletec.Pilot.VirtualFileSystem.ProjectItems
{
    /// <summary>
    /// A file whose name the temp file detector calls temporary, such as an editor's helper file.
    /// </summary>
    public class TempFile : ProjectFile
    {
        public TempFile(string name, ProjectFolder parent) : base(name, parent)
        {
        }
    }
}
