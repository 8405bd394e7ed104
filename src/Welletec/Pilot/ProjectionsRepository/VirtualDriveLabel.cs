/*
 * A constant drive label, the same text as Program's client name.
 */
namespace Welletec.Pilot.ProjectionsRepository
{
    public static class VirtualDriveLabel
    {
        public static string Value => "Pilot";
    }
}
