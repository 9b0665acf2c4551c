using System;
using System.Threading;
using Lanrora.Logger;

namespace Lanrora.Install
{
    /// <summary>
    /// Folder look-ups and waits shared by the installer's parts.
    /// </summary>
    public static class Utils
    {
        private const int PollCount = 50;
        private const int PollIntervalMs = 100;

        /// <summary>
        /// The Start Menu shared by all users.
        /// </summary>
        public static string GetAllUsersStartMenuDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
        }

        /// <summary>
        /// The Programs folder of the Start Menu shared by all users.
        /// </summary>
        public static string GetAllUsersProgramsDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        }

        /// <summary>
        /// Polls until done() holds, for five seconds at most; a wait that runs out is traced and
        /// the caller goes on.
        /// </summary>
        public static void WaitFileSystemOperationUsingPolling(Func<bool> done, string operation)
        {
            for (int i = 0; i < PollCount; i++)
            {
                if (done())
                    return;
                Thread.Sleep(PollIntervalMs);
            }
            Tracer.Install.Trace("Gave up waiting to {0}", operation);
        }
    }
}
