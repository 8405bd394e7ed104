namespace Welletec.Pilot.DataClasses
{
    /// <summary>
    /// The storage's record of a project item.
    /// </summary>
    public class StorageItem
    {
        public StateInfo StateInfo { get; } = new StateInfo();
    }
}
