namespace Welletec.Pilot.Common
{
    public interface ISettingsProvider
    {
        /// <summary>
        /// The setting's value, or null when it is not set.
        /// </summary>
        string GetValue(string name);
    }
}
