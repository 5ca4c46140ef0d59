using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Platform.Secrets;
using Newtonsoft.Json;

namespace Brinoto.Platform.Journal
{
    /// <summary>
    /// The network state journal as a file of JSON lines, one record a line, each written
    /// through to disk before Append returns.
    ///
    /// A record counts once its line end is on disk. A crash in the middle of a write leaves
    /// at most one incomplete line at the end of the file; opening the store cuts it off and
    /// says so in <see cref="RepairDetail"/>. A line that cannot be read anywhere else means the
    /// file was damaged by something other than a crash, and the store refuses to guess.
    ///
    /// The file starts with a Header record (sequence 0) naming its schema version and
    /// generation. Compaction writes a new file beside it and replaces the old one in one step,
    /// so at every moment one complete journal is on disk.
    /// </summary>
    public sealed class FileJournalStore : IJournalStore, IDisposable
    {
        /// <summary>The journal's file name inside its directory.</summary>
        public const string FileName = "network.journal";

        private const string CompactionSuffix = ".compact";
        private const int SchemaVersion = 1;

        private static readonly JsonSerializerSettings Settings = CreateSettings();
        private static readonly Encoding LineEncoding = new UTF8Encoding(false, true);

        private readonly object _gate = new object();
        private readonly JournalStoreOptions _options;
        private readonly string _path;
        private FileStream _stream;
        /// <summary>The end of the last complete record; anything past it is residue of a failed write.</summary>
        private long _length;
        private long _nextSequence;
        private long _generation;
        private bool _disposed;

        /// <summary>
        /// Opens the journal in the directory, creating both if needed, and repairs an
        /// incomplete last record. Throws <see cref="JournalException"/> when the journal cannot
        /// be opened, is damaged, or (with RequireRestrictedAcl) its directory is open to others.
        /// </summary>
        public FileJournalStore(string root, JournalStoreOptions options)
        {
            if (string.IsNullOrEmpty(root))
            {
                throw new ArgumentException("A journal directory is required.", "root");
            }

            _options = options ?? new JournalStoreOptions();
            try
            {
                _path = JournalPathGuard.Resolve(root, FileName);
            }
            catch (JournalPathException exception)
            {
                throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                    "The journal directory is not usable: " + exception.Message, exception);
            }

            PrepareDirectory(Path.GetDirectoryName(_path));
            Open();
        }

        /// <inheritdoc />
        public string FilePath
        {
            get { return _path; }
        }

        /// <inheritdoc />
        public long LengthBytes
        {
            get
            {
                lock (_gate)
                {
                    return _length;
                }
            }
        }

        /// <summary>Starts at 1 and grows by one with every compaction.</summary>
        public long Generation
        {
            get
            {
                lock (_gate)
                {
                    return _generation;
                }
            }
        }

        /// <summary>Whether the directory was restricted to SYSTEM and Administrators. Only done when required.</summary>
        public bool AclRestricted { get; private set; }

        /// <summary>Empty unless an incomplete last record was removed when the journal was opened; then it says what was removed.</summary>
        public string RepairDetail { get; private set; }

        /// <inheritdoc />
        public void Append(JournalRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            lock (_gate)
            {
                RequireOpen();
                record.Sequence = _nextSequence;
                record.Generation = _generation;
                record.OsVersion = _options.OsVersion ?? string.Empty;
                record.ProductVersion = _options.ProductVersion ?? string.Empty;
                if (string.IsNullOrEmpty(record.TimestampUtc))
                {
                    record.TimestampUtc = Now();
                }

                WriteRecord(record);
                // A sequence number is used up only by a record that reached the disk.
                _nextSequence++;
            }
        }

        /// <inheritdoc />
        public JournalReadResult Read()
        {
            lock (_gate)
            {
                RequireOpen();
                byte[] content;
                try
                {
                    content = ReadContent(_length);
                }
                catch (IOException exception)
                {
                    throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                        "The network state journal could not be read: " + exception.Message, exception);
                }

                List<JournalRecord> records;
                long intact = Parse(content, out records);
                if (intact != content.Length)
                {
                    throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                        "The network state journal changed underneath the service and ends in an incomplete record.");
                }

                return new JournalReadResult(records);
            }
        }

        /// <inheritdoc />
        public void Compact(IList<JournalRecord> retained)
        {
            if (retained == null)
            {
                throw new ArgumentNullException("retained");
            }

            lock (_gate)
            {
                RequireOpen();
                long generation = _generation + 1;
                string replacement = _path + CompactionSuffix;
                try
                {
                    using (FileStream stream = new FileStream(replacement, FileMode.Create, FileAccess.Write,
                        FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        WriteLine(stream, CreateHeader(generation));
                        foreach (JournalRecord record in retained)
                        {
                            // The new header replaces every earlier one.
                            if (record == null || record.Type == JournalRecordType.Header)
                            {
                                continue;
                            }

                            WriteLine(stream, record);
                        }

                        stream.Flush(true);
                    }
                }
                catch (IOException exception)
                {
                    TryDelete(replacement);
                    throw new JournalException(ErrorCode.NetworkJournalWriteFailed,
                        "The compacted network state journal could not be written: " + exception.Message, exception);
                }
                catch (UnauthorizedAccessException exception)
                {
                    TryDelete(replacement);
                    throw new JournalException(ErrorCode.NetworkJournalWriteFailed,
                        "The compacted network state journal could not be written: " + exception.Message, exception);
                }

                // The old file is closed so it can be replaced; from here the store has to be
                // reopened whatever happens.
                _stream.Dispose();
                _stream = null;
                JournalException failure = null;
                try
                {
                    File.Replace(replacement, _path, null);
                    _generation = generation;
                }
                catch (IOException exception)
                {
                    failure = new JournalException(ErrorCode.NetworkJournalWriteFailed,
                        "The network state journal could not be replaced by its compacted copy: " + exception.Message, exception);
                }
                catch (UnauthorizedAccessException exception)
                {
                    failure = new JournalException(ErrorCode.NetworkJournalWriteFailed,
                        "The network state journal could not be replaced by its compacted copy: " + exception.Message, exception);
                }

                TryDelete(replacement);
                _stream = OpenStream();
                _length = _stream.Length;
                if (failure != null)
                {
                    throw failure;
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                if (_stream != null)
                {
                    _stream.Dispose();
                    _stream = null;
                }
            }
        }

        private void PrepareDirectory(string directory)
        {
            try
            {
                if (!_options.RequireRestrictedAcl)
                {
                    Directory.CreateDirectory(directory);
                    return;
                }

                AclRestricted = SecureDirectory.EnsureCreated(directory);
            }
            catch (IOException exception)
            {
                throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                    "The journal directory could not be prepared: " + exception.Message, exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                    "The journal directory could not be prepared: " + exception.Message, exception);
            }

            if (!AclRestricted)
            {
                throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                    "The journal directory " + directory + " is not restricted to SYSTEM and Administrators, so the journal was not opened.");
            }
        }

        private void Open()
        {
            // Left by a compaction that did not finish; the journal itself is still the old,
            // complete one.
            TryDelete(_path + CompactionSuffix);
            _stream = OpenStream();
            try
            {
                byte[] content = ReadContent(_stream.Length);
                List<JournalRecord> records;
                long intact = Parse(content, out records);
                if (intact < content.Length)
                {
                    _stream.SetLength(intact);
                    _stream.Flush(true);
                    RepairDetail = string.Format(CultureInfo.InvariantCulture,
                        "{0} byte(s) of an incomplete record were removed from the end of the journal at offset {1}.",
                        content.Length - intact, intact);
                }
                else
                {
                    RepairDetail = string.Empty;
                }

                _length = intact;
                long highest = -1;
                long generation = 0;
                long newest = 0;
                foreach (JournalRecord record in records)
                {
                    highest = Math.Max(highest, record.Sequence);
                    newest = Math.Max(newest, record.Generation);
                    if (record.Type == JournalRecordType.Header)
                    {
                        generation = record.Generation;
                    }
                }

                if (records.Count == 0)
                {
                    _generation = 1;
                    WriteRecord(CreateHeader(_generation));
                    _nextSequence = 1;
                }
                else
                {
                    _generation = generation > 0 ? generation : Math.Max(1, newest);
                    _nextSequence = highest + 1;
                }
            }
            catch (IOException exception)
            {
                _stream.Dispose();
                _stream = null;
                throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                    "The network state journal could not be read: " + exception.Message, exception);
            }
            catch (JournalException)
            {
                _stream.Dispose();
                _stream = null;
                throw;
            }
        }

        /// <summary>
        /// The file is kept open for the life of the store: others may read it, nobody else may
        /// write it.
        /// </summary>
        private FileStream OpenStream()
        {
            try
            {
                return new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read,
                    4096, FileOptions.WriteThrough);
            }
            catch (IOException exception)
            {
                throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                    "The network state journal could not be opened: " + exception.Message, exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                    "The network state journal could not be opened: " + exception.Message, exception);
            }
        }

        private void RequireOpen()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("FileJournalStore");
            }

            if (_stream == null)
            {
                throw new JournalException(ErrorCode.NetworkStateJournalUnavailable,
                    "The network state journal could not be reopened after compaction.");
            }
        }

        private byte[] ReadContent(long length)
        {
            byte[] content = new byte[length];
            _stream.Position = 0;
            int offset = 0;
            while (offset < content.Length)
            {
                int read = _stream.Read(content, offset, content.Length - offset);
                if (read == 0)
                {
                    throw new IOException("The journal ended before its expected length.");
                }

                offset += read;
            }

            return content;
        }

        /// <summary>
        /// Writes one record after the last complete one and flushes it to disk. A failed write
        /// is cut off again, so the next record does not follow half a line.
        /// </summary>
        private void WriteRecord(JournalRecord record)
        {
            byte[] line = Encode(record);
            try
            {
                if (_stream.Length != _length)
                {
                    _stream.SetLength(_length);
                }

                _stream.Position = _length;
                _stream.Write(line, 0, line.Length);
                _stream.Flush(true);
                _length += line.Length;
            }
            catch (IOException exception)
            {
                try
                {
                    _stream.SetLength(_length);
                }
                catch (IOException)
                {
                    // Cut off before the next write instead.
                }

                throw new JournalException(ErrorCode.NetworkJournalWriteFailed,
                    "A network state journal record could not be written: " + exception.Message, exception);
            }
        }

        private static void WriteLine(Stream stream, JournalRecord record)
        {
            byte[] line = Encode(record);
            stream.Write(line, 0, line.Length);
        }

        /// <summary>
        /// Reads complete lines and returns the length of the part that holds only readable
        /// records. Unreadable lines are tolerated only at the end, where a crash leaves them;
        /// one followed by a readable record is damage and throws.
        /// </summary>
        private static long Parse(byte[] content, out List<JournalRecord> records)
        {
            records = new List<JournalRecord>();
            long intact = 0;
            int firstUnreadable = -1;
            int start = 0;
            while (start < content.Length)
            {
                int end = Array.IndexOf(content, (byte)'\n', start);
                if (end < 0)
                {
                    break;
                }

                JournalRecord record = Decode(content, start, end - start);
                if (record == null)
                {
                    if (firstUnreadable < 0)
                    {
                        firstUnreadable = start;
                    }
                }
                else
                {
                    if (firstUnreadable >= 0)
                    {
                        throw new JournalException(ErrorCode.NetworkStateJournalUnavailable, string.Format(
                            CultureInfo.InvariantCulture,
                            "The network state journal is damaged: the line at offset {0} cannot be read, but records follow it.",
                            firstUnreadable));
                    }

                    records.Add(record);
                    intact = end + 1;
                }

                start = end + 1;
            }

            return intact;
        }

        private static JournalRecord Decode(byte[] content, int offset, int count)
        {
            try
            {
                string text = LineEncoding.GetString(content, offset, count);
                return JsonConvert.DeserializeObject<JournalRecord>(text, Settings);
            }
            catch (JsonException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                // Invalid UTF-8: the decoder's fallback exception.
                return null;
            }
        }

        private static byte[] Encode(JournalRecord record)
        {
            // Unindented JSON escapes every line break inside strings, so a record is exactly one
            // line.
            return LineEncoding.GetBytes(JsonConvert.SerializeObject(record, Formatting.None, Settings) + "\n");
        }

        private JournalRecord CreateHeader(long generation)
        {
            JournalRecord header = new JournalRecord();
            header.Type = JournalRecordType.Header;
            header.SchemaVersion = SchemaVersion;
            header.Generation = generation;
            header.Sequence = 0;
            header.TimestampUtc = Now();
            header.OsVersion = _options.OsVersion ?? string.Empty;
            header.ProductVersion = _options.ProductVersion ?? string.Empty;
            return header;
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static JsonSerializerSettings CreateSettings()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Timestamps are kept as the strings they were written as, not reparsed as dates.
            // Enums are written as their fixed numbers, so a value this build does not know still
            // reads and is reported by the projection instead of making its line unreadable.
            settings.DateParseHandling = DateParseHandling.None;
            settings.MaxDepth = 32;
            return settings;
        }
    }
}
