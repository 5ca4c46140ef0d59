using System;
using System.IO;
using System.Security.Cryptography;

namespace Brinoto.Platform.Secrets
{
    /// <summary>
    /// The additional entropy for <see cref="DpapiSecretProtector"/>: random bytes generated
    /// once into a file and read from it ever after. Losing the file makes every secret
    /// protected with it unreadable.
    /// </summary>
    public sealed class FileEntropySource
    {
        private const int EntropyLength = 32;

        private readonly string _path;
        private readonly object _gate = new object();
        private byte[] _entropy;

        public FileEntropySource(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("An entropy file path is required.", "path");
            }

            _path = path;
        }

        /// <summary>
        /// The entropy, created on first use when the file does not exist. Throws
        /// <see cref="PlatformQueryException"/> when the file cannot be read or created.
        /// </summary>
        public byte[] GetEntropy()
        {
            lock (_gate)
            {
                if (_entropy == null)
                {
                    _entropy = ReadOrCreate();
                }

                // A copy, so a caller that clears its buffer does not clear the cached value.
                return (byte[])_entropy.Clone();
            }
        }

        private byte[] ReadOrCreate()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    Create();
                }

                byte[] entropy = File.ReadAllBytes(_path);
                if (entropy.Length == 0)
                {
                    throw new PlatformQueryException("The entropy file " + _path + " is empty.");
                }

                return entropy;
            }
            catch (IOException exception)
            {
                throw new PlatformQueryException("The entropy file " + _path + " could not be read: " + exception.Message, exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PlatformQueryException("The entropy file " + _path + " could not be read: " + exception.Message, exception);
            }
        }

        /// <summary>
        /// Writes the bytes to a temporary file and moves it into place, so the file is either
        /// absent or complete.
        /// </summary>
        private void Create()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));

            byte[] entropy = new byte[EntropyLength];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(entropy);
            }

            string temporary = _path + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(entropy, 0, entropy.Length);
                stream.Flush(true);
            }

            File.Move(temporary, _path);
        }
    }
}
