/*
 * Runs each custom action the way the installer does: a test gives it a new session handle with
 * its properties set, calls it, then checks the session's properties, the files and database under
 * a fresh InstallDir, the uninstall entries it finds, or the errors in the event log. The helpers
 * NewInstallDir, InstalledPrograms and NewPhomeDB overwrite the same registry keys for every test.
 * Those shared keys, the handle counter and the event log are why the assembly attribute turns off
 * parallel test runs.
 */
using InstallShield.Interop.Msi;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccessMSIProperty.Tests
{
    /// <summary>
    /// Calls each custom action as the installer does, with Mono's file registry and local event log
    /// kept in a temporary folder of this run.
    /// </summary>
    public class CustomActionTests
    {
        /// <summary>
        /// A new GUID per run keeps this run's registry, event log and install folders apart from
        /// any earlier run.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "AccessMSIPropertyTests-" + Guid.NewGuid());
        private static int lastHandle;

        /// <summary>
        /// A static constructor runs before any member of this class is used, so both variables are
        /// set before the tests first touch Registry or EventLog.
        /// </summary>
        static CustomActionTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
        }

        private static string Constant(Type type, string name)
        {
            // Reads a private constant of the code under test, so the tests use the same key paths
            // that code uses.
            return (string)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>A new empty folder, set as InstallDir under the code's REGISTRY_ROOT.</summary>
        private static string NewInstallDir()
        {
            string installDir = Path.Combine(Root, Guid.NewGuid().ToString());
            Directory.CreateDirectory(installDir);
            // Each call overwrites the same InstallDir value, so a custom action always sees the
            // folder made most recently.
            Registry.LocalMachine.CreateSubKey(Constant(typeof(AccessMSIProperty), "REGISTRY_ROOT")).SetValue(Constant(typeof(AccessMSIProperty), "INSTALL_DIR_KEY_NAME"), installDir);
            return installDir;
        }

        /// <summary>Runs the custom action with a new session holding the given properties.</summary>
        private static Install Run(Action<AccessMSIProperty, int> customAction, params string[] properties)
        {
            // A new handle for each call means no session carries properties over from an earlier
            // test, since Installer keeps every session it has created.
            int handle = ++lastHandle;
            Install install = Installer.CustomActionHandle(handle);
            // Properties come as name, value pairs; an odd count would throw on properties[i + 1].
            for (int i = 0; i < properties.Length; i += 2)
            {
                install.SetProperty(properties[i], properties[i + 1]);
            }
            customAction(new AccessMSIProperty(), handle);
            return install;
        }

        private static void AssertErrorLogged(string prefix)
        {
            // Scans every Application entry, including those logged by earlier tests, so the
            // message prefix is what tells the expected error apart.
            Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(),
                entry => entry.EntryType == EventLogEntryType.Error && entry.Message.StartsWith(prefix));
        }

        private static string[] DeRegisterClient(params string[] properties)
        {
            string installDir = NewInstallDir();
            // The helper is copied from the test's working folder; each test reads the lines the
            // helper wrote to DeRegisterClient.log in the same folder.
            File.Copy("DeRegisterClient.exe", Path.Combine(installDir, "DeRegisterClient.exe"));
            Run((action, handle) => action.DeRegisterClient(handle), properties);
            return File.ReadAllLines(Path.Combine(installDir, "DeRegisterClient.log"));
        }

        [Fact]
        public void DeRegisterClientPassesReasonAndMessageAsOneArgument()
        {
            // The quote and the trailing backslash check that the message reaches the helper as
            // one argument, neither split nor stripped; Regex.Escape keeps the backslash literal
            // in the pattern.
            string message = "it said \"no\" \\";
            string[] received = DeRegisterClient("SENDFEEDBACK", "1", "REASON", "3", "UNINSTALLMESSAGE", message);
            Assert.Single(received);
            Assert.Matches("^\\w+ does not perform as I expected : " + Regex.Escape(message) + "$", received[0]);
        }

        [Theory]
        [InlineData("1", "7", " ", "Unknown")]
        [InlineData("0", "3", "text", "No feedback given")]
        public void DeRegisterClientFixedMessages(string sendFeedback, string reason, string uninstallMessage, string expected)
        {
            Assert.Equal(new[] { expected }, DeRegisterClient("SENDFEEDBACK", sendFeedback, "REASON", reason, "UNINSTALLMESSAGE", uninstallMessage));
        }

        [Fact]
        public void DeRegisterClientLogsMissingHelper()
        {
            // No helper is copied into this folder, so starting it fails and the action is
            // expected to log the error.
            NewInstallDir();
            Run((action, handle) => action.DeRegisterClient(handle), "SENDFEEDBACK", "0");
            AssertErrorLogged("Error in DeRegistration() - ");
        }

        private static string NewPhomeDB(bool withSchema)
        {
            string installDir = NewInstallDir();
            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + Path.Combine(installDir, "phome.db")))
            {
                cnn.Open();
                // Without the schema only an unrelated table exists, so AppSettings is missing.
                new SQLiteCommand(withSchema ? File.ReadAllText("phome.sql") : "CREATE TABLE Other (Key TEXT)", cnn).ExecuteNonQuery();
            }
            return installDir;
        }

        private static Dictionary<string, string> AppSettings(string installDir)
        {
            Dictionary<string, string> rows = new Dictionary<string, string>();
            using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + Path.Combine(installDir, "phome.db")))
            {
                cnn.Open();
                using (SQLiteDataReader reader = new SQLiteCommand("SELECT Key, Value, IsEncrypeted FROM AppSettings", cnn).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Dictionary.Add throws on a repeated Key, so a setting inserted twice
                        // fails the test.
                        rows.Add(reader.GetString(0), reader.GetString(1) + "|" + reader.GetBoolean(2));
                    }
                }
            }
            return rows;
        }

        private static void UpdateProxy(params string[] properties)
        {
            Run((action, handle) => action.UpdateProxy(handle), properties);
        }

        [Fact]
        public void UpdateProxyInsertsThenUpdatesTheSixSettings()
        {
            string installDir = NewPhomeDB(true);
            UpdateProxy("PROXY_SERVER_ADDRESS", "proxy.test", "PROXY_PORT_NUMBER", "8080", "PROXY_USERNAME", "user",
                "PROXY_PASSWORD", "secret", "PROXY_USERAUTH_FLAG", "True");
            // The first run inserts the six rows: the flag "True" turns proxy authentication on,
            // and only ProxyPassword is marked IsEncrypeted.
            Assert.Equal(new Dictionary<string, string>
            {
                { "ProxyServerAddress", "proxy.test|False" }, { "ProxyPortNumber", "8080|False" },
                { "UseProxySettings", "True|False" }, { "UseProxyAuthentication", "True|False" },
                { "ProxyUserName", "user|False" }, { "ProxyPassword", "secret|True" },
            }, AppSettings(installDir));

            // PROXY_USERAUTH_FLAG is not set here, so GetProperty returns "" and
            // UseProxyAuthentication is expected to become False; the counts stay at six rows, so
            // the rows are updated rather than added again.
            UpdateProxy("PROXY_SERVER_ADDRESS", "other.test", "PROXY_PORT_NUMBER", "3128", "PROXY_USERNAME", "other",
                "PROXY_PASSWORD", "changed");
            Assert.Equal(new Dictionary<string, string>
            {
                { "ProxyServerAddress", "other.test|False" }, { "ProxyPortNumber", "3128|False" },
                { "UseProxySettings", "True|False" }, { "UseProxyAuthentication", "False|False" },
                { "ProxyUserName", "other|False" }, { "ProxyPassword", "changed|True" },
            }, AppSettings(installDir));
        }

        [Fact]
        public void UpdateProxyWritesNothingWithoutPort()
        {
            string installDir = NewPhomeDB(true);
            // With no port the action is expected to write no rows.
            UpdateProxy("PROXY_SERVER_ADDRESS", "proxy.test");
            Assert.Empty(AppSettings(installDir));
        }

        [Fact]
        public void UpdateProxyLogsMissingTable()
        {
            NewPhomeDB(false);
            UpdateProxy("PROXY_SERVER_ADDRESS", "proxy.test", "PROXY_PORT_NUMBER", "8080");
            AssertErrorLogged("Error in AccessingMSIProperty() - ");
        }

        /// <summary>Leaves Windows' list of installed programs with just these DisplayName, UninstallString pairs.</summary>
        private static void InstalledPrograms(params string[] entries)
        {
            string uninstallRoot = Constant(typeof(Dell.Services.PHome.CustomInstallActions.CustomInstallActions), "UNINSTALL_ROOT");
            // Passing false means a missing key is not an error, and each test starts from only
            // its own entries.
            Registry.LocalMachine.DeleteSubKeyTree(uninstallRoot, false);
            for (int i = 0; i < entries.Length; i += 2)
            {
                RegistryKey entry = Registry.LocalMachine.CreateSubKey(uninstallRoot + @"\{" + Guid.NewGuid() + "}");
                entry.SetValue("DisplayName", entries[i]);
                entry.SetValue("UninstallString", entries[i + 1]);
            }
        }

        /// <summary>
        /// When both tools are present only DSET_RUNNING is expected, so DSET is checked first and
        /// just one flag is set; the lowercase "dset" and the uppercase "LASSO" check that the name
        /// match ignores case.
        /// </summary>
        [Theory]
        [InlineData(true, true, "1", "")]
        [InlineData(false, true, "", "1")]
        [InlineData(false, false, "", "")]
        public void DSETorLassoRunningSetsOneFlag(bool dset, bool lasso, string dsetRunning, string lassoRunning)
        {
            List<string> entries = new List<string> { "Some Other Tool", "/bin/true" };
            if (dset)
            {
                entries.AddRange(new[] { "dset 3.7", "/bin/true" });
            }
            if (lasso)
            {
                entries.AddRange(new[] { "LASSO Client", "/bin/true" });
            }
            InstalledPrograms(entries.ToArray());
            Install install = Run((action, handle) => action.DSETorLassoRunning(handle));
            Assert.Equal(dsetRunning, install.GetProperty("DSET_RUNNING"));
            Assert.Equal(lassoRunning, install.GetProperty("LASSO_RUNNING"));
        }

        [Theory]
        [InlineData("/bin/true", "1")]
        [InlineData("\"/bin/true\" /x", "1")]
        [InlineData("/bin/sh -c \"test $0 = /qn\"", "1")]
        [InlineData("/bin/false", "")]
        [InlineData("/no/such/uninstaller", "")]
        public void RemoveDSETSetsFlagOnlyOnSuccess(string uninstallString, string dsetRunning)
        {
            InstalledPrograms("DSET", uninstallString);
            Assert.Equal(dsetRunning, Run((action, handle) => action.RemoveDSET(handle)).GetProperty("DSET_RUNNING"));
        }

        [Fact]
        public void RemoveLassoSetsFlagOnSuccess()
        {
            // The DSET entry fails, so a "1" in LASSO_RUNNING shows that RemoveLasso ran only the
            // Lasso entry.
            InstalledPrograms("DSET", "/bin/false", "Lasso", "/bin/true");
            Assert.Equal("1", Run((action, handle) => action.RemoveLasso(handle)).GetProperty("LASSO_RUNNING"));
        }
    }
}
