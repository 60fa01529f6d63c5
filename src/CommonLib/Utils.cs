using System.Diagnostics;
using System.IO;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    public class Utils
    {
        /// <summary>
        /// Starts a program found on the path, with no shell and no window, and returns its
        /// standard output.
        /// </summary>
        public static StreamReader Execute(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;

            Process process = Process.Start(info);
            return process.StandardOutput;
        }
    }
}
