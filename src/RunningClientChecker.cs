using System;
using System.IO;

namespace TwitchClient
{
    /// <summary>
    /// Tells whether another process runs the same command. Each checker locks a file named after
    /// the command in the temp folder; the lock holds until Dispose or the end of the process.
    /// </summary>
    public class RunningClientChecker : IDisposable
    {
        private FileStream lockFile;
        private bool running;

        public RunningClientChecker(string command)
        {
            lockFile = new FileStream(Path.Combine(Path.GetTempPath(), "TwitchClient." + command + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                lockFile.Lock(0, 1);
            }
            catch (IOException)
            {
                running = true;
            }
        }

        public bool IsRunning()
        {
            return running;
        }

        public void Dispose()
        {
            // Closing the file releases its lock.
            lockFile.Dispose();
        }
    }
}
