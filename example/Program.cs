using InstallShield.Interop.Msi;
using System;

namespace Example
{
    /// <summary>
    /// Plays the installer's part: Example.exe CUSTOMACTION [NAME=VALUE ...] [NAME ...] sets each
    /// NAME=VALUE as a property of a session, calls the custom action of that name with the
    /// session's handle, then prints NAME=value for each bare NAME.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            const int handle = 1;
            Install install = Installer.CustomActionHandle(handle);
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (equals > 0)
                {
                    install.SetProperty(arg.Substring(0, equals), arg.Substring(equals + 1));
                }
            }
            typeof(AccessMSIProperty.AccessMSIProperty).GetMethod(args[0]).Invoke(new AccessMSIProperty.AccessMSIProperty(), new object[] { handle });
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].IndexOf('=') <= 0)
                {
                    Console.WriteLine(args[i] + "=" + install.GetProperty(args[i]));
                }
            }
        }
    }
}
