// Stand-in for the Windows service control manager's System.ServiceProcess.ServiceController,
// which throws NotImplementedException under Mono on Linux. A service is installed when a file
// named after it stands in the folder that the environment variable STUB_STATE_DIR names; the
// file holds its status (Running or Stopped). Only the members that the library calls are here.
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

        public ServiceController(string name)
        {
            ServiceName = name;
            m_stateFile = Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE_DIR"), name);
            if (!File.Exists(m_stateFile))
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            Refresh();
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status { get; private set; }

        public void Refresh()
        {
            Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(m_stateFile).Trim());
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            File.WriteAllText(m_stateFile, status.ToString());
            Status = status;
        }
    }
}
