/*
 * Installer custom actions that each take a session handle, wrap it with
 * Installer.CustomActionHandle, and then read or set installer properties. DeRegisterClient builds
 * a feedback message from the properties, escapes it as one quoted command-line argument, and runs
 * DeRegisterClient.exe from the install folder with a two-minute limit. UpdateProxy copies the
 * proxy properties into the AppSettings table of phome.db in one SQLite transaction. Both find
 * that folder through GetPhomeDBPath. The remaining three actions call CustomInstallActions
 * helpers and set DSET_RUNNING or LASSO_RUNNING to "1" based on what those helpers return.
 */
using Dell.Services.PHome.CustomInstallActions;
using InstallShield.Interop.Msi;
using Microsoft.Win32;
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace AccessMSIProperty
{
    public class AccessMSIProperty
    {
        /// <summary>
        /// Subkey opened under HKEY_LOCAL_MACHINE by GetPhomeDBPath; its InstallDir value names the
        /// folder holding phome.db and DeRegisterClient.exe.
        /// </summary>
        private const string REGISTRY_ROOT = @"SOFTWARE\Dell\Dell Integrated Support";
        private const string INSTALL_DIR_KEY_NAME = "InstallDir";
        /// <summary>
        /// Fallback folder, used only when the registry key is missing or its InstallDir value is
        /// null or empty.
        /// </summary>
        private const string PHOMEDB_PATH = @"C:\Program Files (x86)\Dell\Dell Integrated Support\bin";

        public AccessMSIProperty()
        {
        }
        /// <summary>
        /// Every exception inside this method is caught and logged, so a failed deregistration
        /// never fails the installer step that calls it.
        /// </summary>
        public void DeRegisterClient(int handle)
        {            
            try
            {
                Install install = Installer.CustomActionHandle(handle);
                string Message;
                string Feedback;
                // Any SENDFEEDBACK value other than "1", including empty, skips the reason lookup
                // and sends the fixed text "No feedback given".
                if (install.GetProperty("SENDFEEDBACK") == "1")
                {
                    // REASON codes 2 to 6 map to fixed sentences; "1", empty or any other code
                    // becomes "Unknown".
                    Feedback = install.GetProperty("REASON");
                    if (Feedback == "2")
                    {
                        Feedback = "SupportAssist does not suit or fit my environment needs";
                    }
                    else if (Feedback == "3")
                    {
                        Feedback = "SupportAssist does not perform as I expected";
                    }
                    else if (Feedback == "4")
                    {
                        Feedback = "I am switching to a different product";
                    }
                    else if (Feedback == "5")
                    {
                        Feedback = "I am going to install on another system";
                    }
                    else if (Feedback == "6")
                    {
                        Feedback = "Other";
                    }
                    else
                    {
                        Feedback = "Unknown";
                    }

                    // The trim applies only to this emptiness check, so an all-space message
                    // counts as none, while a real message is appended untrimmed after " : ". For
                    // example, REASON "6" and UNINSTALLMESSAGE "slow" give "Other : slow".
                    if(install.GetProperty("UNINSTALLMESSAGE").Trim()=="")
                    {
                        Message = Feedback;
                    }
                    else
                    {
                        Message = Feedback + " : " + install.GetProperty("UNINSTALLMESSAGE");
                    }
                }
                else
                {
                    Message = "No feedback given";
                }
                // Builds the executable path from the same folder lookup that UpdateProxy uses for
                // phome.db.
                string phomedbpath = GetPhomeDBPath();
                // Follows standard Windows argument parsing. Each run of backslashes before a
                // double quote is doubled, and the quote gets its own backslash, so quotes inside
                // the text stay literal. For example, say "hi" becomes say \"hi\", and x\" becomes
                // x\\\".
                string escapedMessage = Regex.Replace(Message, @"(\\*)""", @"$1$1\""");
                // Trailing backslashes are doubled so the closing quote added below is not read as
                // escaped. For example, C:\dir\ becomes C:\dir\\, which the child reads back as
                // C:\dir\.
                escapedMessage = Regex.Replace(escapedMessage, @"(\\+)$", @"$1$1");
                using (Process customAction = new Process())
                {
                    customAction.StartInfo.FileName = phomedbpath + "\\DeRegisterClient.exe";
                    // The whole message is wrapped in quotes so the child process receives it as a
                    // single argument even when it contains spaces.
                    customAction.StartInfo.Arguments = "\"" + escapedMessage + "\"";
                    // UseShellExecute must be false for CreateNoWindow to take effect, so no
                    // console window appears during the install.
                    customAction.StartInfo.UseShellExecute = false;
                    customAction.StartInfo.CreateNoWindow = true;
                    customAction.Start();
                    // Waits at most 120000 ms, that is two minutes; on timeout the child is killed
                    // and waited on so it does not outlive this step.
                    if (customAction.WaitForExit(120000))
                    {                            
                        customAction.Close();
                        customAction.Dispose();
                    }
                    else
                    {
                        if (!customAction.HasExited)
                        {
                            customAction.Kill();
                            customAction.WaitForExit();
                        }
                    }
                }                
            }
            catch (System.Exception ex)
            {
                // The entry is written with "Application" as its event source, and the message is
                // prefixed with the method label.
                EventLog _log = new EventLog();
                _log.Source = "Application";
                _log.WriteEntry("Error in DeRegistration() - " + ex.Message, EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// The property reads below run before the try block, so an exception from them is not
        /// caught by this method's handler.
        /// </summary>
        public void UpdateProxy(int handle)
        {            
            Install install = Installer.CustomActionHandle(handle);
            string ProxyUserName = install.GetProperty("PROXY_USERNAME");
            string ProxyPassword = install.GetProperty("PROXY_PASSWORD");
            string ProxyPort = install.GetProperty("PROXY_PORT_NUMBER");
            string ProxyAddress = install.GetProperty("PROXY_SERVER_ADDRESS");
            string ProxyBasicAuth =install.GetProperty("PROXY_USERAUTH_FLAG");

            //Update PHomeDB
            try
            {
                string phomedbpath = GetPhomeDBPath();
                string ConnectionString = "Data Source=" + phomedbpath + @"\phome.db";

                // Nothing is written unless both address and port are non-empty; with either
                // missing the database is left as it was and no error is raised.
                if ((!string.IsNullOrEmpty(ProxyAddress)) && (!string.IsNullOrEmpty(ProxyPort)))
                {
                    using (SQLiteConnection cnn = new SQLiteConnection(ConnectionString))
                    {
                        cnn.Open();
                        // Every upsert below runs inside this transaction and lands only at the
                        // Commit at the end. An exception before that leaves the transaction
                        // uncommitted, and disposing it rolls back any rows already changed.
                        using (SQLiteTransaction txn = cnn.BeginTransaction())
                        {
                            string Querystr = @"SELECT Key FROM AppSettings WHERE Key=@ProxySvrAddKey";
                            SQLiteCommand sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxySvrAddKey", "ProxyServerAddress");
                            // ExecuteScalar returns null when no row has this key, which selects
                            // INSERT; otherwise the existing row is updated in place, so the key
                            // never appears twice.
                            object existingKey = sqlitecmd.ExecuteScalar();
                            if (existingKey == null)
                            {
                                // The INSERT lists no columns, so AppSettings must take exactly
                                // three values in the order key, value, encrypted flag.
                                Querystr = @"INSERT INTO AppSettings Values(@ProxySvrAddKey,@ProxySvrAddValue,@ProxySvrAddEncrypt)";
                            }
                            else
                            {
                                Querystr = @"UPDATE AppSettings SET Value=@ProxySvrAddValue,IsEncrypeted=@ProxySvrAddEncrypt WHERE Key=@ProxySvrAddKey";
                            }

                            // A fresh command is built for the chosen statement. Parameters are
                            // added by name, so their order here need not match their order in the
                            // SQL.
                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxySvrAddValue", ProxyAddress);
                            sqlitecmd.Parameters.AddWithValue("@ProxySvrAddKey", "ProxyServerAddress");
                            sqlitecmd.Parameters.AddWithValue("@ProxySvrAddEncrypt", false);
                            sqlitecmd.ExecuteNonQuery();

                            Querystr = @"SELECT Key FROM AppSettings WHERE Key=@ProxyPortKey";
                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxyPortKey", "ProxyPortNumber");
                            existingKey = sqlitecmd.ExecuteScalar();
                            if (existingKey == null)
                            {
                                Querystr = @"INSERT INTO AppSettings Values(@ProxyPortKey,@ProxyPortValue,@ProxyPortEncrypt)";
                            }
                            else
                            {
                                Querystr = @"UPDATE AppSettings SET Value=@ProxyPortValue,IsEncrypeted=@ProxyPortEncrypt WHERE Key=@ProxyPortKey";
                            }

                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxyPortValue", ProxyPort);
                            sqlitecmd.Parameters.AddWithValue("@ProxyPortKey", "ProxyPortNumber");
                            sqlitecmd.Parameters.AddWithValue("@ProxyPortEncrypt", false);
                            sqlitecmd.ExecuteNonQuery();

                            Querystr = @"SELECT Key FROM AppSettings WHERE Key=@ProxyUseKey";
                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxyUseKey", "UseProxySettings");
                            existingKey = sqlitecmd.ExecuteScalar();
                            if (existingKey == null)
                            {
                                Querystr = @"INSERT INTO AppSettings Values(@ProxyUseKey,@ProxyUseValue,@ProxyUseEncrypt)";
                            }
                            else
                            {
                                Querystr = @"UPDATE AppSettings SET Value=@ProxyUseValue,IsEncrypeted=@ProxyUseEncrypt WHERE Key=@ProxyUseKey";
                            }

                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            // UseProxySettings is always written as "True", because this point is
                            // reached only when both address and port were given.
                            sqlitecmd.Parameters.AddWithValue("@ProxyUseValue", "True");
                            sqlitecmd.Parameters.AddWithValue("@ProxyUseKey", "UseProxySettings");
                            sqlitecmd.Parameters.AddWithValue("@ProxyUseEncrypt", false);
                            sqlitecmd.ExecuteNonQuery();

                            // An empty or missing PROXY_USERAUTH_FLAG is stored as "False" rather
                            // than as an empty value.
                            if (string.IsNullOrEmpty(ProxyBasicAuth))
                            {
                                ProxyBasicAuth = "False";
                            }

                            Querystr = @"SELECT Key FROM AppSettings WHERE Key=@ProxyUseAuthKey";
                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxyUseAuthKey", "UseProxyAuthentication");
                            existingKey = sqlitecmd.ExecuteScalar();
                            if (existingKey == null)
                            {
                                Querystr = @"INSERT INTO AppSettings Values(@ProxyUseAuthKey,@ProxyUseAuthValue,@ProxyUseAuthEncrypt)";
                            }
                            else
                            {
                                Querystr = @"UPDATE AppSettings SET Value=@ProxyUseAuthValue,IsEncrypeted=@ProxyUseAuthEncrypt WHERE Key=@ProxyUseAuthKey";
                            }

                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxyUseAuthValue", ProxyBasicAuth);
                            sqlitecmd.Parameters.AddWithValue("@ProxyUseAuthKey", "UseProxyAuthentication");
                            sqlitecmd.Parameters.AddWithValue("@ProxyUseAuthEncrypt", false);
                            sqlitecmd.ExecuteNonQuery();

                            Querystr = @"SELECT Key FROM AppSettings WHERE Key=@ProxyUserNameKey";
                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxyUserNameKey", "ProxyUserName");
                            existingKey = sqlitecmd.ExecuteScalar();
                            if (existingKey == null)
                            {
                                Querystr = @"INSERT INTO AppSettings Values(@ProxyUserNameKey, @ProxyUserNameValue, @ProxyUserNameEncrypt)";
                            }
                            else
                            {
                                Querystr = @"UPDATE AppSettings SET Value=@ProxyUserNameValue,IsEncrypeted=@ProxyUserNameEncrypt WHERE Key=@ProxyUserNameKey";
                            }

                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            // The user name is stored as read from the property, and may be empty;
                            // unlike address and port, it is not required.
                            sqlitecmd.Parameters.AddWithValue("@ProxyUserNameValue", ProxyUserName);
                            sqlitecmd.Parameters.AddWithValue("@ProxyUserNameKey", "ProxyUserName");
                            sqlitecmd.Parameters.AddWithValue("@ProxyUserNameEncrypt", false);
                            sqlitecmd.ExecuteNonQuery();

                            Querystr = @"SELECT Key FROM AppSettings WHERE Key=@ProxyPasswordKey";
                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxyPasswordKey", "ProxyPassword");
                            existingKey = sqlitecmd.ExecuteScalar();
                            if (existingKey == null)
                            {
                                Querystr = @"INSERT INTO AppSettings Values(@ProxyPasswordKey,@ProxyPasswordValue,@ProxyPasswordEncrypt)";
                            }
                            else
                            {
                                Querystr = @"UPDATE AppSettings SET Value=@ProxyPasswordValue,IsEncrypeted=@ProxyPasswordEncrypt WHERE Key=@ProxyPasswordKey";
                            }

                            sqlitecmd = new SQLiteCommand(Querystr, cnn);
                            sqlitecmd.Parameters.AddWithValue("@ProxyPasswordValue", ProxyPassword);
                            sqlitecmd.Parameters.AddWithValue("@ProxyPasswordKey", "ProxyPassword");
                            // The password row is the only one of the six whose IsEncrypeted flag
                            // is written as true; the value itself is passed exactly as read from
                            // the property.
                            sqlitecmd.Parameters.AddWithValue("@ProxyPasswordEncrypt", true);
                            sqlitecmd.ExecuteNonQuery();
                            txn.Commit();
                        }                        
                    }
                }
            }
            catch (System.Exception ex)
            {
                EventLog _log = new EventLog();
                _log.Source = "Application";
                _log.WriteEntry("Error in AccessingMSIProperty() - " + ex.Message, EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Convert.ToString turns a missing InstallDir value into an empty string, so a missing key
        /// and a missing or empty value all fall back to PHOMEDB_PATH.
        /// </summary>
        private string GetPhomeDBPath()
        {
            string phomedbpath;
            using (RegistryKey diagKey = Registry.LocalMachine.OpenSubKey(REGISTRY_ROOT))
            {
                phomedbpath = diagKey == null ? null : Convert.ToString(diagKey.GetValue(INSTALL_DIR_KEY_NAME));
            }
            if (string.IsNullOrEmpty(phomedbpath))
            {
                return PHOMEDB_PATH;
            }
            return phomedbpath;
        }
        /// <summary>
        /// At most one property is set here. CheckForLasso runs only when CheckforDset returns
        /// false, and neither property is cleared when its check fails.
        /// </summary>
        public void DSETorLassoRunning(int handle)
        {
            Install install = Installer.CustomActionHandle(handle);
            //DSET
            if (CustomInstallActions.CheckforDset())
            {
                install.SetProperty("DSET_RUNNING", "1");
            }
            else
            {
                if(CustomInstallActions.CheckForLasso())
                {
                    install.SetProperty("LASSO_RUNNING", "1");
                }
            }            
        }
        /// <summary>
        /// DSET_RUNNING is set to "1" only when UninstallDsetBuild returns true; on false the
        /// property is left unchanged.
        /// </summary>
        public void RemoveDSET(int handle)
        {
            Install install = Installer.CustomActionHandle(handle);
            if (CustomInstallActions.UninstallDsetBuild(true))
            {
                install.SetProperty("DSET_RUNNING", "1");
            }
        }
        /// <summary>
        /// LASSO_RUNNING is set to "1" only when UninstallLassoBuild returns true; on false the
        /// property is left unchanged.
        /// </summary>
        public void RemoveLasso(int handle)
        {
            Install install = Installer.CustomActionHandle(handle);
            if (CustomInstallActions.UninstallLassoBuild(true))
            {
                install.SetProperty("LASSO_RUNNING", "1");
            }
        }
    }
}
