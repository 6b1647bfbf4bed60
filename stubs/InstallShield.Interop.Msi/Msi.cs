// Stand-in for the installer's interop library, which no registry serves: only the members that
// AccessMSIProperty calls. Each session's properties live in memory, by handle.
using System.Collections.Generic;

namespace InstallShield.Interop.Msi
{
    public class Install
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>The property's value, or "" for a property never set, as the installer gives it.</summary>
        public string GetProperty(string name)
        {
            string value;
            return properties.TryGetValue(name, out value) ? value : "";
        }

        public void SetProperty(string name, string value)
        {
            properties[name] = value;
        }
    }

    public static class Installer
    {
        private static readonly Dictionary<int, Install> sessions = new Dictionary<int, Install>();

        /// <summary>The Install of the session with this handle.</summary>
        public static Install CustomActionHandle(int handle)
        {
            Install install;
            if (!sessions.TryGetValue(handle, out install))
            {
                install = new Install();
                sessions[handle] = install;
            }
            return install;
        }
    }
}
