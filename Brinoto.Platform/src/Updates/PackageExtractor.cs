using System;
using System.Security.Cryptography;
using Brinoto.Core.Updates;
using Brinoto.Core.Errors;
using System.Collections.Generic;

namespace Brinoto.Platform.Updates
{
    using System.IO;
    using System.IO.Compression;

    public sealed class ExtractionResult
    {
        ExtractionResult(IList<string> files, BrinotoError error) { Files = files; Error = error; }

        public IList<string> Files { get; private set; }
        public BrinotoError Error { get; private set; }
        public bool Succeeded { get { return Error == null; } }

        public static ExtractionResult Success(IList<string> files) { return new ExtractionResult(files, null); }

        public static ExtractionResult Failure(ErrorCode code, string detail)
        {
            return new ExtractionResult(new List<string>(0), new BrinotoError(code, detail));
        }
    }

    // Unpacks a staged Brinoto package into a scratch directory.
    //
    // A package is a zip of loose binaries, so reading every entry is the whole job. What is not negotiable is
    // checking the names first: a hostile archive can name an entry "..\..\something.exe", so the check runs
    // before anything is created.
    public static class PackageExtractor
    {
        const int BufferBytes = 65536;

        // Name and size checked for the whole archive before anything is created. Reading entry by entry writes
        // as it goes, so a refusal on the last entry would otherwise leave the first few behind with nothing to
        // say they were ever unpacked.
        public static BrinotoError Inspect(string packagePath, out IList<string> entries)
        {
            entries = new List<string>();

            try
            {
                using (var archive = ZipFile.OpenRead(packagePath))
                {
                    // The entry count is capped at 4096 before any entry is looked at, so a huge
                    // directory costs no per-entry work.
                    if (archive.Entries.Count > 4096)
                        return new BrinotoError(ErrorCode.UpdateExtractionFailed, "The package has more entries than this client will expand.");

                    long declared = 0;

                    foreach (var entry in archive.Entries)
                    {
                        // Directories are implied by the file entries beneath them, so neither is checked nor
                        // counted toward the budget.
                        if (entry.FullName.Length > 0 && entry.FullName[entry.FullName.Length - 1] == '/' && entry.Length == 0) continue;

                        string reason;

                        if (!PackageEntryPolicy.IsAcceptable(entry.FullName, out reason))
                            return new BrinotoError(ErrorCode.UpdateExtractionFailed, "The package contains an entry this client will not write: " + reason);

                        declared += entry.Length;
                        // The budget is 1 GiB (1073741824 bytes) summed over declared lengths,
                        // checked after each entry so overflow of the running total stops at the
                        // first entry past it.
                        if (declared > 1073741824L)
                            return new BrinotoError(ErrorCode.UpdateExtractionFailed, "The package expands to more than this client will write.");

                        entries.Add(entry.FullName);
                    }
                }
            }
            catch (InvalidDataException exception) { return new BrinotoError(ErrorCode.UpdateSizeMismatch, "The package is not a readable archive: " + exception.Message); }
            catch (IOException exception) { return new BrinotoError(ErrorCode.UpdateSizeMismatch, "The package could not be read: " + exception.Message); }
            catch (UnauthorizedAccessException exception) { return new BrinotoError(ErrorCode.UpdateSizeMismatch, "The package could not be read: " + exception.Message); }

            // An archive with only directories, or none at all, counts as empty and is refused.
            if (entries.Count == 0) return new BrinotoError(ErrorCode.UpdateSizeMismatch, "The package is empty.");

            return null;
        }

        // destination is where the files land. It is rebuilt from scratch, because a directory left behind by an
        // interrupted apply is exactly the half-upgrade state this exists to avoid.
        public static ExtractionResult Extract(string packagePath, string destination)
        {
            if (string.IsNullOrEmpty(packagePath)) throw new ArgumentException("A package path is required.", "packagePath");
            if (string.IsNullOrEmpty(destination)) throw new ArgumentException("A destination is required.", "destination");

            IList<string> names;
            var inspection = Inspect(packagePath, out names);
            // Inspection runs before the destination is touched, so a refused package leaves any
            // existing staging directory as it was.
            if (inspection != null) return ExtractionResult.Failure(inspection.Code, inspection.TechnicalDetail);

            string root;

            try
            {
                if (Directory.Exists(destination)) Directory.Delete(destination, true);
                Directory.CreateDirectory(destination);

                root = Path.GetFullPath(destination);
                // The root ends in a separator so the prefix test in WriteEntry cannot match a
                // sibling such as "staging2" for "staging".
                if (root[root.Length - 1] != Path.DirectorySeparatorChar) root += Path.DirectorySeparatorChar;
            }
            catch (IOException exception) { return ExtractionResult.Failure(ErrorCode.UpdateStagingFailed, "The staging directory could not be prepared: " + exception.Message); }
            catch (UnauthorizedAccessException exception) { return ExtractionResult.Failure(ErrorCode.UpdateStagingFailed, "The staging directory could not be prepared: " + exception.Message); }

            var written = new List<string>(names.Count);
            string reason;

            try
            {
                using (var archive = ZipFile.OpenRead(packagePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Only entries the policy accepts are written.
                        if (!PackageEntryPolicy.IsAcceptable(entry.FullName, out reason)) continue;

                        var failure = WriteEntry(entry, root, written);
                        if (failure != null) return ExtractionResult.Failure(failure.Code, failure.TechnicalDetail);
                    }
                }
            }
            catch (InvalidDataException exception) { return ExtractionResult.Failure(ErrorCode.UpdateSizeMismatch, "The package could not be expanded: " + exception.Message); }
            catch (IOException exception) { return ExtractionResult.Failure(ErrorCode.UpdateStagingFailed, "The package could not be written: " + exception.Message); }
            catch (UnauthorizedAccessException exception) { return ExtractionResult.Failure(ErrorCode.UpdateStagingFailed, "The package could not be written: " + exception.Message); }

            return ExtractionResult.Success(written);
        }

        static BrinotoError WriteEntry(ZipArchiveEntry entry, string root, IList<string> written)
        {
            // Resolved against the root and then compared, so no entry name can be written outside the
            // staging directory.
            var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // Case-insensitive, matching how Windows paths compare.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return new BrinotoError(ErrorCode.UpdateExtractionFailed, "A package entry resolved to a path outside the destination.");

            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // Combined with FileMode.CreateNew, a second entry for the same path is refused rather
            // than overwriting the first.
            if (File.Exists(destination))
                return new BrinotoError(ErrorCode.UpdateExtractionFailed, "The package writes the same path twice.");

            using (var source = entry.Open())
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferBytes))
            {
                var buffer = new byte[BufferBytes];
                long actual = 0;
                int read;

                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    actual += read;

                    // The declared length is read for budgeting, so the expanded bytes are held to it
                    // for the copy.
                    if (actual > entry.Length)
                        return new BrinotoError(ErrorCode.UpdateExtractionFailed, "A package entry expanded past what this client will write.");

                    output.Write(buffer, 0, read);
                }
            }

            // A name is recorded only after its file is fully written, so Files never lists a
            // partial entry.
            written.Add(entry.FullName);
            return null;
        }
    }
}
