/*
 * An item's state; Actual is the zero default, and DemandWriteAccess sets Modified.
 */
namespace Welletec.Pilot.Core
{
    public enum ProjectFileState
    {
        Actual,
        Modified,
        Outdated
    }
}
