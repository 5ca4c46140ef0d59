using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Brinoto.Service.Network
{
    /// <summary>
    /// The cross-process network transaction lock: a file in the journal directory held open
    /// without write sharing for as long as the lock is held, and naming its holder.
    /// </summary>
    /// <remarks>
    /// The operating system releases the file when the holding process ends, so a crash never
    /// leaves the lock held. The holder's name is only information for the one who has to wait.
    /// </remarks>
    public sealed class TransactionLock : IDisposable
    {
        private const string FileName = "network-transaction.lock";
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(50);

        private readonly FileStream _stream;

        private TransactionLock(FileStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Takes the lock in <paramref name="directory"/>, waiting up to <paramref name="timeout"/>
        /// for another holder to let go. On failure <paramref name="holder"/> names whoever holds it,
        /// when that can be read.
        /// </summary>
        public static bool TryAcquire(string directory, string holderId, TimeSpan timeout, out TransactionLock acquired, out string holder)
        {
            string path = Path.Combine(directory, FileName);
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                FileStream stream = null;
                try
                {
                    // Others may read the holder's name, but nobody else may open it for writing
                    // while it is held.
                    stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    byte[] name = Encoding.UTF8.GetBytes(holderId);
                    stream.SetLength(0);
                    stream.Write(name, 0, name.Length);
                    stream.Flush(true);
                    acquired = new TransactionLock(stream);
                    holder = holderId;
                    return true;
                }
                catch (IOException)
                {
                    // Held by someone else, or not yet released by a process that is ending.
                    if (stream != null) stream.Dispose();
                }

                if (waited.Elapsed >= timeout)
                {
                    acquired = null;
                    holder = ReadHolder(path);
                    return false;
                }
                Thread.Sleep(RetryInterval);
            }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        private static string ReadHolder(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    return text.Length == 0 ? null : text;
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
