// Stand-in for the Windows service control manager's System.ServiceProcess.ServiceController,
// which throws NotImplementedException under Mono on Linux. A service is installed when a file
// named after it stands in the folder that the environment variable STUB_STATE_DIR names; the
// file holds its status (Running or Stopped). A service fails during its start, and is back at
// Stopped, when a file NAME.fails stands beside it. As in Windows, the constructor looks nothing up:
// the first read of Status does, and throws InvalidOperationException for a missing service. Only
// the members that the library calls are here.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceController
    {
        private string m_stateFile;
        private ServiceControllerStatus? m_status;

        public ServiceController(string name)
        {
            ServiceName = name;
            m_stateFile = Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE_DIR"), name);
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (null == m_status)
                {
                    if (!File.Exists(m_stateFile))
                        throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                    m_status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(m_stateFile).Trim());
                }
                return m_status.Value;
            }
        }

        public void Refresh()
        {
            m_status = null;
        }

        public void Start()
        {
            SetStatus(File.Exists(m_stateFile + ".fails") ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            File.WriteAllText(m_stateFile, status.ToString());
            m_status = status;
        }
    }
}
