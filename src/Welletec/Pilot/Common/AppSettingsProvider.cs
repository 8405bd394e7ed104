using System.Collections.Specialized;

namespace Welletec.Pilot.Common
{
    /// <summary>
    /// Reads the appSettings section of App.config, or any other collection of the same form.
    /// </summary>
    public class AppSettingsProvider : ISettingsProvider
    {
        private readonly NameValueCollection _settings;

        public AppSettingsProvider(NameValueCollection settings)
        {
            _settings = settings;
        }

        public string GetValue(string name)
        {
            return _settings[name];
        }
    }
}
