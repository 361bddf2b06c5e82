// Stand-in for NETXPF.Library's ProcessLaunch (the vendor's library is not to be had): opens files and addresses with the system's handler.
using System.Diagnostics;

namespace NETXPF.Library
{
    /// <summary>
    /// Opens files and web addresses with the programs the user has chosen for them.
    /// </summary>
    public static class ProcessLaunch
    {
        /// <summary>
        /// Opens the address in the user's web browser.
        /// </summary>
        /// <param name="url">The web address.</param>
        public static void Web(string url)
        {
            Start(url);
        }

        /// <summary>
        /// Opens a file or address with the system's handler.
        /// </summary>
        /// <param name="path">The file or address.</param>
        /// <returns>The process started, or null when none was.</returns>
        public static Process Start(string path)
        {
            return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
