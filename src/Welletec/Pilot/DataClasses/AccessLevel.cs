/*
 * Kinds of change ValidateAccess checks; Rename and Delete share one rule.
 */
namespace Welletec.Pilot.DataClasses
{
    public enum AccessLevel
    {
        Create,
        Edit,
        Rename,
        Delete
    }
}
