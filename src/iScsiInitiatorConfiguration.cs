/*
 * Controls the Windows iSCSI initiator service, drives the iSCSICLI tool to add and remove target
 * portals, and makes the port mapper service depend on the initiator service. Adding a portal runs
 * a fixed chain: add portal, add target, persistent login, login, wait, bind devices, then record
 * the address and add the dependency. Each step's false return stops the chain, and earlier steps
 * are left in place. Purging runs the reverse path: purge the tool's configuration, stop the port
 * mapper, drop the dependency, restart the initiator service, restart the port mapper and delete
 * the recorded key. Tool output is read as text: the last two characters are cut off and known
 * phrases are searched for.
 */
using Microsoft.Win32;
using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace IxmeZo.Utility.SANConfig.iScsiClientInterface
{
    /// <summary>
    /// Drives the iSCSI initiator service and its command-line tool, and records the designated
    /// portals under a IxmeZo registry key. Methods report failure by returning false after
    /// logging. Only an unreachable target, a missing service or a registry failure while editing
    /// dependencies raises an exception.
    /// </summary>
    public class iScsiInitiatorConfiguration : MarshalByRefObject, IiScsiInitiatorConfiguration, IDeviceState
    {
        /// <summary>
        /// Also used as the entry added to and removed from the port mapper's DependOnService list,
        /// compared without regard to case.
        /// </summary>
        private static string ISCSI_SERVICE_NAME = "MSiSCSI";
        private static string FssPortmapperServiceName = "CvfsPM";
        private static string CVFSPM_REG_KEY = @"System\CurrentControlSet\Services\CvfsPM";
        /// <summary>
        /// DependOnService is the multi-string value the Windows service manager reads to decide
        /// which services must start before this one.
        /// </summary>
        private static string DOS_REG_VALUE = @"DependOnService";

        private static string iScsiClientCliName = "iSCSICLI";
        /// <summary>
        /// AGVTargetName is used when isPrimary is true and BGVTargetName otherwise, in AddTarget,
        /// AddPersistentLogin and LoginTarget.
        /// </summary>
        private static string AGVTargetName = "iqn.2004-11.com.ixmezogroup:agvtarget";
        private static string BGVTargetName = "iqn.2004-11.com.ixmezogroup:bgvtarget";

        static private string iScsiRegKeyName = "iSCSIInitiatorConfiguration";
        /// <summary>
        /// Key under HKLM that holds the primary and backup portal addresses;
        /// PurgeInitiatorConfiguration deletes the whole key.
        /// </summary>
        static private string iScsiRegKey     = "Software\\IxmeZo\\" + iScsiRegKeyName;
        static private string iScsiPrimaryLabel = "PrimaryDesignatedPortal";
        static private string iScsiBackupLabel = "BackupDesignatedPortal";

        private Logger m_log;

        public iScsiInitiatorConfiguration(  )
        {
            // create a log, if it does not already exist
            m_log = new Logger( );
            m_log.CreateLog( "IxmeZo K2 Config" );
        }

        /// <summary>
        /// A missing service raises SanConfigException, any other failure is logged and yields
        /// null, so callers must handle both outcomes.
        /// </summary>
        ServiceController getController()
        {
            ServiceController ctrl = null;

            try
            {
                ctrl = new ServiceController(ISCSI_SERVICE_NAME);
                // The constructor looks nothing up. Reading Status does, and throws
                // InvalidOperationException for a missing service.
                ctrl.Status.ToString();
            }
            catch (InvalidOperationException)
            {
                SanConfigException ex = new SanConfigException(SanConfigException.ERR_SC_ISCSISERVICENOTFOUND, ISCSI_SERVICE_NAME);
                m_log.Write("IScsiConfiguration.getController: " + ex.ToString());
                throw ex;
            }
            catch (Exception e)
            {
                m_log.Write("IScsiConfiguration.getController: " + e.ToString());
                return null;
            }

            return ctrl;  
        }

        /// <summary>
        /// StartPending counts as online; every other state, including StopPending and Paused,
        /// gives false.
        /// </summary>
        public bool IsOnline()
        {
            ServiceController ctrl = getController();
            if (null == ctrl)
                return false;

            if ((!ctrl.Status.Equals(ServiceControllerStatus.Running)) &&
                (!ctrl.Status.Equals(ServiceControllerStatus.StartPending)))
                return false;

            return true;
        }

        /// <summary>
        /// Only a Running service is stopped. Stop returns without waiting, so a caller that needs
        /// Stopped must poll, as PurgeInitiatorConfiguration does.
        /// </summary>
        public bool TakeOffline()
        {
            ServiceController ctrl = getController();
            if (null == ctrl)
                return false;

            // Check the service controller status
            // if service is not running, we can't stop it
            if (!ctrl.Status.Equals(ServiceControllerStatus.Running))
            {
                m_log.Write("Cannot stop '" + ctrl.ServiceName + "' due to status of " + ctrl.Status.ToString());
                return false;
            }

            // stop the service controller
            try
            {
                ctrl.Stop();
            }
            catch (Exception e)
            {
                m_log.Write("Unable to take offline due to error: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any state other than Stopped returns false, Running included, so a false result alone
        /// does not show whether the service is down.
        /// </summary>
        public bool BringOnline()
        {
            ServiceController ctrl = getController();
            if (null == ctrl)
                return false;

            // Check the service controller status
            // if service is running or start pending, we don't have to start it
            if (!ctrl.Status.Equals(ServiceControllerStatus.Stopped))
            {
                m_log.Write("Cannot start '" + ctrl.ServiceName + "' due to status of " + ctrl.Status.ToString());
                return false;
            }

            // Start the service controller
            try
            {
                ctrl.Start();
            }
            catch (Exception e)
            {
                m_log.Write("Unable to bring online due to error: " + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// The address is checked before any tool call. Connection failures in the tool steps throw
        /// SanConfigException rather than returning false.
        /// </summary>
        public bool AddIScsiTargetPortal(string targetIp, int targetSocket, bool isPrimary)
        {
            if (!IsHostName(targetIp))
            {
                m_log.Write("IScsiConfiguration.AddIScsiTargetPortal: '" + targetIp + "' is not a valid target address");
                return false;
            }

            if (!AddPortal(targetIp, targetSocket))
                return false;

            if (!AddTarget(targetIp, targetSocket, isPrimary))
                return false;

            if (!AddPersistentLogin(isPrimary))
                return false;

            if (!LoginTarget(isPrimary))
                return false;

            // Give some time for the target login to take effect
            Thread.Sleep(8 * 1000);

            if (!BindPersistentDevices())
                return false;

            // Runs only after every tool step succeeded. The dependency step's return value is
            // ignored, but an exception from it propagates out of this method.
            SaveIscsiRegKey(targetIp, isPrimary);

            AddServiceDependencies();

            return true;

        }

        /// <summary>
        /// Writes only one label per call, so adding a primary and then a backup leaves both values
        /// stored side by side.
        /// </summary>
        void SaveIscsiRegKey(string targetIp, bool isPrimary)
        {
            // create key, if it does not already exist
            RegistryKey regkey = Registry.LocalMachine.CreateSubKey(iScsiRegKey);
            
            if (regkey != null)
            {
                if (isPrimary) {
                    regkey.SetValue(iScsiPrimaryLabel, targetIp);
                }
                else {
                    regkey.SetValue(iScsiBackupLabel, targetIp);
                }
            }

        }

        private static bool IsHostName(string host)
        {
            return !String.IsNullOrEmpty(host) && Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        public bool DeleteIScsiTargetPortal(string targetIp, int targetSocket)
        {
            if (!IsHostName(targetIp))
            {
                m_log.Write("IScsiConfiguration.DeleteIScsiTargetPortal: '" + targetIp + "' is not a valid target address");
                return false;
            }

            StreamReader response = null;
            // Each * leaves one of the tool's remaining arguments at its default, so any initiator
            // and port number on that portal match.
            string args = String.Format("RemoveTargetPortal {0} {1} * *", targetIp, targetSocket);

            try
            {
                response = Utils.Execute(iScsiClientCliName, args);
            }
            catch (Exception ex)
            {
                m_log.Write("IScsiConfiguration.DeleteIScsiTargetPortal: Call to '" + iScsiClientCliName + " " + args + "' failed with " + ex.ToString());
                return false;
            }

            String output = response.ReadToEnd();
            // Output of length 0 or 1 is left as it is, because Remove(Length - 2, 2) would get a
            // negative start index and throw.
            if (1 < output.Length)
            {

                // Remove last two <CR><LF>
                output = output.Remove(output.Length - 2, 2);
            }

            // The stored address is cleared only on this path, so a portal the tool reports as
            // already missing keeps any registry value naming it.
            if (output.IndexOf("The operation completed successfully. ") != -1)
            {
                RemoveIscsiRegKey(targetIp);
                return true;
            }

            // A portal that is not there counts as removed, so repeated deletes still return true.
            if (output.IndexOf("The specified portal does not exist") != -1)
            {
                return true;
            }

            m_log.Write("IScsiConfiguration.DeleteIScsiTargetPortal: Call to '" + iScsiClientCliName + " " + args + "' failed with " + output);
            return false;
        }

        /// <summary>
        /// Matches by exact string, so a value is removed only when it equals targetIp character
        /// for character; if the primary and backup hold the same address, both are cleared.
        /// </summary>
        void RemoveIscsiRegKey(string targetIp)
        {
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey(iScsiRegKey, true);

            if (regkey != null)
            {
                if (regkey.GetValue(iScsiPrimaryLabel) != null) 
                {
                    if (regkey.GetValue(iScsiPrimaryLabel).ToString() == targetIp)
                    {
                        regkey.DeleteValue(iScsiPrimaryLabel, false);
                    }
                } 
                if (regkey.GetValue(iScsiBackupLabel) != null)
                {
                    if (regkey.GetValue(iScsiBackupLabel).ToString() == targetIp)
                    {
                        regkey.DeleteValue(iScsiBackupLabel, false);
                    }
                }
            }
        }

        /// <summary>
        /// Only a connection failure is treated as an error. Empty output or any unrecognised text
        /// returns true.
        /// </summary>
        bool AddPortal(string targetIp, int targetSocket)
        {
            StreamReader response = null;
            string args = String.Format("addtargetportal {0} {1} * * * * * * * * * * * *", targetIp, targetSocket);

            try
            {
                response = Utils.Execute(iScsiClientCliName, args);
            }
            catch (Exception ex)
            {
                m_log.Write("IScsiConfiguration.AddPortal: Call to '" + iScsiClientCliName + " " + args + "' failed with " + ex.ToString());
                return false;
            }

            String output = response.ReadToEnd();
            if (1 < output.Length)
            {

                // Remove last two <CR><LF>
                output = output.Remove(output.Length - 2, 2);

                if (output.IndexOf("The operation completed successfully. ") != -1)
                {
                    return true;
                }

                if (output.IndexOf("Connection Failed. ") != -1)
                {
                    m_log.Write("IScsiConfiguration.AddPortal: Call to '" + iScsiClientCliName + " " + args + "' failed with " + output);
                    // The portal that was just tried is removed before throwing; the result of
                    // that delete is not checked.
                    DeleteIScsiTargetPortal(targetIp, targetSocket);
                    throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
                }

            }

            return true;
        }

        bool AddTarget(string targetIp, int targetSocket, bool isPrimary)
        {
            StreamReader response = null;

            String targetName = "";
            if (isPrimary)
            {
                targetName = AGVTargetName;
            }
            else
            {
                targetName = BGVTargetName;
            }

            // Unlike AddPortal, a connection failure here throws without removing the portal added
            // just before.
            string args = String.Format("AddTarget {0} * {1} {2} * t * * * * * * * * * 0", targetName, targetIp, targetSocket);

            try
            {
                response = Utils.Execute(iScsiClientCliName, args);
            }
            catch (Exception ex)
            {
                m_log.Write("IScsiConfiguration.AddTarget: Call to '" + iScsiClientCliName + " " + args + "' failed with " + ex.ToString());
                return false;
            }

            String output = response.ReadToEnd();
            if (1 < output.Length)
            {

                // Remove last two <CR><LF>
                output = output.Remove(output.Length - 2, 2);

                if (output.IndexOf("The operation completed successfully. ") != -1)
                {
                    return true;
                }

                if (output.IndexOf("Connection Failed. ") != -1)
                {
                    m_log.Write("IScsiConfiguration.AddTarget: Call to '" + iScsiClientCliName + " " + args + "' failed with " + output);
                    throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
                }

            }

            return true;
        }

        /// <summary>
        /// Both success and "already logged in" return true, and so does any other output, so only
        /// a connection failure or a tool launch error stops the chain here.
        /// </summary>
        bool AddPersistentLogin(bool isPrimary)
        {
            StreamReader response = null;

            String targetName = "";
            if (isPrimary)
            {
                targetName = AGVTargetName;
            }
            else
            {
                targetName = BGVTargetName;
            }

            string args = String.Format("persistentlogintarget {0} T * * * * * * * * * * * * * * * 0", targetName);

            try
            {
                response = Utils.Execute(iScsiClientCliName, args);
            }
            catch (Exception ex)
            {
                m_log.Write("IScsiConfiguration.AddPersistentLogin: Call to '" + iScsiClientCliName + " " + args + "' failed with " + ex.ToString());
                return false;
            }

            String output = response.ReadToEnd();
            if (1 < output.Length)
            {

                // Remove last two <CR><LF>
                output = output.Remove(output.Length - 2, 2);

                if (output.IndexOf("The operation completed successfully. ") != -1)
                {
                    return true;
                }

                if (output.IndexOf("Connection Failed. ") != -1)
                {
                    m_log.Write("IScsiConfiguration.AddPersistentLogin: Call to '" + iScsiClientCliName + " " + args + "' failed with " + output);
                    throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
                }

                if (output.IndexOf("The target has already been logged in") != -1)
                {
                    m_log.Write("AddPersistentLogin - already logged in to target", Logger.EventSeverity.INFORMATIONAL);
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Same output handling as AddPersistentLogin, applied to an immediate login rather than
        /// the persistent one.
        /// </summary>
        bool LoginTarget(bool isPrimary)
        {
            StreamReader response = null;

            String targetName = "";
            if (isPrimary)
            {
                targetName = AGVTargetName;
            }
            else
            {
                targetName = BGVTargetName;
            }

            string args = String.Format("logintarget {0} T * * * * * * * * * * * * * * * 0", targetName);

            try
            {
                response = Utils.Execute(iScsiClientCliName, args);
            }
            catch (Exception ex)
            {
                m_log.Write("IScsiConfiguration.LoginTarget: Call to '" + iScsiClientCliName + " " + args + "' failed with " + ex.ToString());
                return false;
            }

            String output = response.ReadToEnd();
            if (1 < output.Length)
            {

                // Remove last two <CR><LF>
                output = output.Remove(output.Length - 2, 2);

                if (output.IndexOf("The operation completed successfully. ") != -1)
                {
                    return true;
                }

                if (output.IndexOf("Connection Failed. ") != -1)
                {
                    m_log.Write("IScsiConfiguration.LoginTarget: Call to '" + iScsiClientCliName + " " + args + "' failed with " + output);
                    throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
                }

                if (output.IndexOf("The target has already been logged in") != -1)
                {
                    m_log.Write("LoginTarget - already logged in to target", Logger.EventSeverity.INFORMATIONAL);
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Takes no target name; the tool binds whatever devices are currently logged in.
        /// </summary>
        bool BindPersistentDevices()
        {
            StreamReader response = null;
            string args = "BindPersistentDevices";

            try
            {
                response = Utils.Execute(iScsiClientCliName, args);
            }
            catch (Exception ex)
            {
                m_log.Write("IScsiConfiguration.BindPersistentDevices: Call to '" + iScsiClientCliName + " " + args + "' failed with " + ex.ToString());
                return false;
            }

            String output = response.ReadToEnd();
            if (1 < output.Length)
            {

                // Remove last two <CR><LF>
                output = output.Remove(output.Length - 2, 2);

                if (output.IndexOf("The operation completed successfully. ") != -1)
                {
                    return true;
                }

                if (output.IndexOf("Connection Failed. ") != -1)
                {
                    m_log.Write("IScsiConfiguration.BindPersistentDevices: Call to '" + iScsiClientCliName + " " + args + "' failed with " + output);
                    throw new SanConfigException(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE);
                }

            }

            return true;
        }

        /// <summary>
        /// Steps run in a fixed order and the first false stops the rest, with earlier steps left
        /// done. For example, if the initiator service is not Running, TakeOffline fails after the
        /// purge, the port mapper stop and the dependency removal have already happened.
        /// </summary>
        public bool PurgeInitiatorConfiguration()
        {
            if (!InvokePurge())
                return false;

            if (!StopSNFSPM())
                return false;

            if (!RemoveServiceDependencies())
                return false;

            // Fetched before the stop so the same controller can be refreshed in both wait loops;
            // a missing service throws here.
            ServiceController ctrl = getController();

            // iScsi doesn't see purge as a change in configuration, 
            // so we need to stop the iScsi service. 
            if (!TakeOffline())
                return false;

            // iScsi is asynchronous so we have to wait until it actually fills in the parameter
            // syncrhonously for whoever calls us
            do
            {
                // Polls once a second with no upper limit. Refresh is needed because a
                // ServiceController caches Status until it is refreshed.
                System.Threading.Thread.Sleep(1000);
                ctrl.Refresh();
            }
            while (ServiceControllerStatus.Stopped != ctrl.Status);

            // turn the service back on
            if (!BringOnline())
                return false;

            // again, wait for iScsi service to claim to be back online. A service that fails
            // during its start goes back to Stopped and never gets there.
            do
            {
                // Leaves the loop on any state other than StartPending, so the check below can
                // catch a start that fell back to Stopped.
                System.Threading.Thread.Sleep(1000);
                ctrl.Refresh();
            }
            while (ServiceControllerStatus.StartPending == ctrl.Status);

            if (ServiceControllerStatus.Running != ctrl.Status)
            {
                m_log.Write("'" + ctrl.ServiceName + "' failed to start, status is " + ctrl.Status.ToString());
                return false;
            }

            if (!StartSNFSPM())
                return false;


            // remove our reg key 
            try
            {
                // Removes both stored portal values at once; the port mapper has already been
                // restarted by this point.
                Registry.LocalMachine.DeleteSubKeyTree(iScsiRegKey);
            }
            catch (ArgumentException) {
                // if the key doesn't exist we'll get an ArgumentException of this type
                return true;
            }
            catch (Exception) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only text containing "ERROR:" counts as failure. Empty output or output without it,
        /// including one-character output, returns true.
        /// </summary>
        bool InvokePurge()
        {
            StreamReader response = null;
            string args = "PurgeConfiguration";

            try
            {
                response = Utils.Execute("initiatorcfg", args);
            }
            catch (Exception ex)
            {
                m_log.Write("IScsiConfiguration.PurgeInitiatorConfiguration: Call to '" + "initiatorcfg" + " " + args + "' failed with '" + ex.ToString() + "'");
                return false;
            }

            String output = response.ReadToEnd();
            if (1 < output.Length)
            {

                // Remove last two <CR><LF>
                output = output.Remove(output.Length - 2, 2);

                // look for our string in the output,  if not found, fail
                if (output.IndexOf("ERROR:" ) != -1)
                {
                    m_log.Write( "Errors reported by PurgeInitiatorConfig : '" + output + "'");
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// Unlike getController, a missing port mapper service is logged and returned as null
        /// rather than thrown.
        /// </summary>
        private ServiceController GetFSPortMapperController()
        {
            ServiceController ctrl = null;

            try
            {
                ctrl = new ServiceController(FssPortmapperServiceName);
                ctrl.Status.ToString();
            }
            catch (Exception e)
            {
                m_log.Write("FileSystemServer.GetFSPortMapperController: " + e.ToString());
                return null;
            }

            return ctrl;
        }

        /// <summary>
        /// Stopped needs no action, Running is stopped and waited on with no time limit, and any
        /// pending state is refused.
        /// </summary>
        private bool StopSNFSPM()
        {
            ServiceController ctrl = GetFSPortMapperController();
            if (null == ctrl)
                return false;

            // if we're already stopped, we're done.
            if (ctrl.Status.Equals(ServiceControllerStatus.Stopped))
                return true;

            // If the service isn't running or stopped, there's still work pending for 
            // this service, so it's in a bad state for us to be called.
            if (!ctrl.Status.Equals(ServiceControllerStatus.Running))
            {
                m_log.Write(FssPortmapperServiceName + "is in an invalid state: " + ctrl.Status.ToString());
                return false;
            }

            // stop the service controller
            try
            {
                ctrl.Stop();
            }
            catch (Exception e)
            {
                m_log.Write("Error while stopping file system server: " + e.Message);
                return false;
            }

            // wait until the service is actually stopped
            do
            {
                System.Threading.Thread.Sleep(1000);
                ctrl.Refresh();
            }
            while (ServiceControllerStatus.Stopped != ctrl.Status);

            return true;
        }

        /// <summary>
        /// Mirrors StopSNFSPM: Running needs no action, Stopped is started and polled each second
        /// until it leaves StartPending.
        /// </summary>
        private bool StartSNFSPM()
        {
            ServiceController ctrl = GetFSPortMapperController();
            if (null == ctrl)
            {
                m_log.Write("Could not get SNFS Port Mapper Controller.");
                return false;
            }

            // Check the service controller status
            // if we're already running, we're done.
            if (ctrl.Status.Equals(ServiceControllerStatus.Running))
                return true;

            // If the service isn't running or stopped, there's still work pending for 
            // this service, so it's in a bad state for us to be called.
            if (!ctrl.Status.Equals(ServiceControllerStatus.Stopped))
            {
                m_log.Write(FssPortmapperServiceName + "is in an invalid state: " + ctrl.Status.ToString());
                return false;
            }

            // Start the service controller
            try
            {
                ctrl.Start();
            }
            catch (Exception e)
            {
                m_log.Write("Error while stopping file system server: " + e.Message);
                return false;
            }

            // wait until the service has started, or has failed and gone back to Stopped
            do
            {
                System.Threading.Thread.Sleep(1000);
                ctrl.Refresh();
            }
            while (ServiceControllerStatus.StartPending == ctrl.Status);

            // A start that fails during StartPending ends in Stopped, which this check reports as
            // failure.
            if (ServiceControllerStatus.Running != ctrl.Status)
            {
                m_log.Write(FssPortmapperServiceName + " failed to start, status is " + ctrl.Status.ToString());
                return false;
            }

            return true;
        }

        private bool AddServiceDependencies()
        {
            string[] current_deps = null;
            try
            {
                // CreateSubKey creates the service key if it is missing. The cast throws if
                // DependOnService exists with a type other than multi-string, and that exception
                // reaches the caller.
                RegistryKey regkey = Registry.LocalMachine.CreateSubKey(CVFSPM_REG_KEY);
                current_deps = (string[])regkey.GetValue(DOS_REG_VALUE);

                // See if the service name is already there
                if (null != current_deps)
                {
                    foreach (string service in current_deps)
                    {
                        // The comparison ignores case, so an existing "msiscsi" entry counts as
                        // present and nothing is written.
                        if (0 == string.Compare(service, ISCSI_SERVICE_NAME, true))
                        {
                            return true;
                        }
                    }
                }

                // If it's not already there, add it.
                string[] new_deps = new string[1] { ISCSI_SERVICE_NAME };
                if (null == current_deps)
                {
                    current_deps = new_deps;
                }
                else
                {
                    List<string> deps = new List<string>();
                    deps.AddRange(current_deps);
                    deps.AddRange(new_deps);
                    // The new entry goes at the end; for example {"A"} becomes {"A",
                    // ISCSI_SERVICE_NAME}.
                    current_deps = deps.ToArray();
                }

                // Update the service dependencies for CvfsPM
                regkey.SetValue(DOS_REG_VALUE, current_deps, RegistryValueKind.MultiString);
            }
            catch (Exception ex)
            {
                // Bubble the exception up.
                throw ex;
            }

            return true;
        }

        /// <summary>
        /// Removes one entry naming the initiator service and rewrites the value. For example,
        /// {"A", "msiscsi"} becomes {"A"}, and {"MSiSCSI"} alone deletes the value. Registry errors
        /// are rethrown to the caller.
        /// </summary>
        private bool RemoveServiceDependencies()
        {
            string[] current_deps = null;
            try
            {
                //get the CVFSPM service dependencies
                RegistryKey regkey = Registry.LocalMachine.CreateSubKey(CVFSPM_REG_KEY);
                current_deps = (string[])regkey.GetValue(DOS_REG_VALUE);

                // See if the service name is there and remove it.
                bool present = false;
                if (null != current_deps)
                {
                    foreach (string service in current_deps)
                    {
                        if (0 == string.Compare(service, ISCSI_SERVICE_NAME, true))
                        {
                            present = true;
                            break;
                        }
                    }

                    // If it's not already there, do nothing.
                    if (present)
                    {
                        List<string> deps = new List<string>();
                        deps.AddRange(current_deps);
                        // Removes the first entry that matches ignoring case, the one found above.
                        deps.RemoveAt(deps.FindIndex(d => 0 == string.Compare(d, ISCSI_SERVICE_NAME, true)));

                        current_deps = deps.ToArray();
                        if (null == current_deps || 0 == current_deps.Length)
                        {
                            // An emptied list deletes the value instead of writing an empty
                            // multi-string.
                            regkey.DeleteValue(DOS_REG_VALUE);
                        }
                        else
                        {
                            // Update the service dependencies for CvfsPM
                            regkey.SetValue(DOS_REG_VALUE, current_deps, RegistryValueKind.MultiString);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Bubble the exception up.
                throw ex;
            }

            return true;
        }
    }
}
