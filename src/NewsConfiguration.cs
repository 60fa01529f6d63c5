/*
 * Reads and writes the news client's database server name and pseudo mode setting in the local
 * machine registry, and sets a second key that holds two database server values. The server-name
 * methods try the key under Common\Database first and fall back to the older Settings path, while
 * the mode methods try the older Settings key first and fall back to the newer one. SetDSM also
 * kills every running process whose name matches AuroraEditExeName after it writes. Every public
 * method logs an exception and returns false instead of throwing. The Get methods leave their ref
 * argument unchanged when the value is absent.
 */
using System;
using IxmeZo.Utility.SANConfig.CommonLib;
using Microsoft.Win32;
using System.Diagnostics;


namespace IxmeZo.Utility.SANConfig.iScsiClientInterface
{
    /// <summary>
    /// Configures the database server and mode settings of the news editing client.
    /// </summary>
    public class NewsConfiguration : System.MarshalByRefObject, INewsClientConfiguration
    {

        /// <summary>
        /// Value names shared by every key this class touches: DbServer1Label holds the DSM name,
        /// and DbServer2Label is only ever written or deleted by SetDatabaseServers.
        /// </summary>
        static private string DbServer1Label = "FSM1";
        static private string DbServer2Label = "FSM2";
        private static string AuroraEditExeName = "AuroraEdit";

        private Logger m_log;

        /// <summary>
        /// Newer and older paths for the same two settings; each method opens one path and, only if
        /// it is missing, the other.
        /// </summary>
        public const string m_DSMKey = @"Software\IxmeZo\Aurora Edit\Common\Database";
        public const string m_pseudoKey = @"Software\IxmeZo\Aurora Edit\SmartBinsService";

        public const string m_DSMKeyOld = @"Software\IxmeZo\Aurora Edit\Common\Settings\Database";
        public const string m_pseudoKeyOld = @"Software\IxmeZo\Aurora Edit\SmartBinsService\Settings";

        public NewsConfiguration(  )
        {
            // create a log, if it does not already exist
            m_log = new Logger( );
            // This log name is also used by iScsiInitiatorConfiguration, so entries from both
            // classes land in the same log.
            m_log.CreateLog( "IxmeZo K2 Config" );
        }

        /// <summary>
        /// Returns true even when neither key exists; in that case nothing is written, but matching
        /// processes are still killed.
        /// </summary>
        public bool SetDSM(string dsmName)
        {
            try
            {
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(m_DSMKey, true);

                if (regkey != null)
                {

                    regkey.SetValue(DbServer1Label, dsmName);

                }
                else
                {
                    // try old key
                    RegistryKey regkeyold = Registry.LocalMachine.OpenSubKey(m_DSMKeyOld, true);
                    if (regkeyold != null)
                    {
                        regkeyold.SetValue(DbServer1Label, dsmName);
                    }
                }

                // kill AE
                Process[] workers = Process.GetProcessesByName(AuroraEditExeName);
                // A failing Kill jumps to the catch, so later processes stay running and the
                // method returns false although the registry value was already written.
                foreach (Process worker in workers)
                {
                    worker.Kill();
                    m_log.Write("Killed AuroraEdit application", Logger.EventSeverity.INFORMATIONAL);
                }
            }
            catch (Exception e)
            {
                m_log.Write("SetDSM failed: " + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Note The settings path is AE specific and not for use WITHOUT Aurora Edit
        /// </summary>
        /// <param name="fsm1">FSM1</param>
        /// <param name="fsm2">FSM2</param>
        public bool SetDatabaseServers(string fsm1, string fsm2)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so unlike the other setters this one
                // never skips the write because a key is absent.
                RegistryKey regkey = Registry.LocalMachine.CreateSubKey(@"Software\IxmeZo Group\MAN");

                regkey.SetValue(DbServer1Label, fsm1);
                // An empty fsm2 removes any existing second-server value; passing false to
                // DeleteValue keeps a missing value from throwing.
                if (String.Empty != fsm2)
                {
                    regkey.SetValue(DbServer2Label, fsm2);
                }
                else
                {
                    //delete the key
                    regkey.DeleteValue(DbServer2Label, false);
                }

            }
            catch (Exception e)
            {
                m_log.Write("SetDatabaseServers " + e.ToString());
                return false;
            }

            return true;
        }

        public bool SetMode(int pseudoMode)
        {
            try
            {
                // The older Settings key is tried first here, the opposite order from SetDSM.
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(m_pseudoKeyOld, true);
                if (regkey != null)
                {

                    regkey.SetValue("PseudoModeEnabled", pseudoMode);
                }
                else
                {
                    RegistryKey regkeynew = Registry.LocalMachine.OpenSubKey(m_pseudoKey, true);
                    if (regkeynew != null)
                    {
                        regkeynew.SetValue("PseudoModeEnabled", pseudoMode);
                    }

                }

            }
            catch (Exception e)
            {
                m_log.Write("SetPseudoMode " + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both keys are opened up front so that the final check can tell "no key at all", which
        /// returns false, from "key present but value missing", which returns true and leaves
        /// dsmName as passed in.
        /// </summary>
        public bool GetDSM(ref string dsmName)
        {
            try
            {
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(m_DSMKey, true);
                RegistryKey regkeyold = Registry.LocalMachine.OpenSubKey(m_DSMKeyOld, true);
                if (regkey != null)
                {
                    if (regkey.GetValue(DbServer1Label) != null)
                    {
                        dsmName = Convert.ToString(regkey.GetValue(DbServer1Label));
                    }
                }
                else if (regkeyold != null)
                {
                    if (regkeyold.GetValue(DbServer1Label) != null)
                    {
                        dsmName = Convert.ToString(regkeyold.GetValue(DbServer1Label));
                    }
                }

                // This is reached only when the newer key is absent and the older one is absent
                // too.
                if (regkey == null && regkeyold == null)
                {
                    m_log.Write("GetDSM() failed. Unable to find reg key");
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.Write("GetDSM " + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like GetDSM but prefers the older key; a stored value that Convert.ToInt32 cannot
        /// parse throws, is caught, and returns false.
        /// </summary>
        public bool GetMode(ref int pseudoMode)
        {
            try
            {
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(m_pseudoKeyOld, true);
                RegistryKey regkeynew = Registry.LocalMachine.OpenSubKey(m_pseudoKey, true);
                if (regkey != null)
                {
                    if (regkey.GetValue("PseudoModeEnabled") != null)
                    {
                        pseudoMode = Convert.ToInt32(regkey.GetValue("PseudoModeEnabled"));
                    }
                }
                else if (regkeynew != null)
                {
                    if (regkeynew.GetValue("PseudoModeEnabled") != null)
                    {
                        pseudoMode = Convert.ToInt32(regkeynew.GetValue("PseudoModeEnabled"));
                    }
                }

                if (regkey == null && regkeynew == null)
                {
                    m_log.Write("GetMode() failed. Unable to find reg key");
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.Write("GetMode " + e.ToString());
                return false;
            }

            return true;
        }
    }
}
