namespace Welletec.Pilot.Common
{
    /// <summary>
    /// Runs work on the storage's own thread; the virtual drive only hands it on.
    /// </summary>
    public interface IContextThreadDispatcher
    {
    }
}
