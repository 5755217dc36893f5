/*
 * Opens a zip archive and extracts its entries into a target directory, creating directories as
 * needed and overwriting existing files. An entry whose resolved path would fall outside the
 * target directory is skipped, as is an entry without a name. The underlying archive is released
 * by Dispose, after which Unzip throws.
 */
using System;
using System.IO;
using Ionic.Zip;

namespace Xamarin.Messaging.Ssh
{
    internal class ZipFile : IDisposable
    {
        private bool disposed;
        private Ionic.Zip.ZipFile zip;

        internal ZipFile(string fileName)
        {
            zip = OpenZipFile(fileName);
        }

        internal void Unzip(string directory)
        {
            if (disposed)
                throw new ObjectDisposedException("ZipFile");
            // An empty string raises ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentNullException("directory");

            EnsureDirectoryExists(directory);

            foreach (var entry in zip)
                UnzipEntry(directory, entry);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (zip != null)
                {
                    zip?.Dispose();
                    zip = null;
                }

                disposed = true;
            }
        }

        private Ionic.Zip.ZipFile OpenZipFile(string fileName)
        {
            var result = new Ionic.Zip.ZipFile()
            {
                CaseSensitiveRetrieval = true
            };
            // Initialize reads the archive's directory from the file; retrieval by entry name is
            // case-sensitive.
            result.Initialize(fileName);
            return result;
        }

        private void UnzipEntry(string baseDirectory, ZipEntry entry)
        {
            // Null entries or entries without a name are skipped without error.
            if (string.IsNullOrEmpty(entry?.FileName))
                return;
            var fullFilePath = Path.Combine(baseDirectory, entry.FileName);

            // The trailing separator stops a sibling folder from matching: with base C:\out, entry
            // ..\x.txt resolves to C:\x.txt and is skipped, and C:\output\a is rejected because it
            // does not start with C:\out\.
            var baseFullPath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(fullFilePath).StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                return;

            if (entry.IsDirectory)
            {
                EnsureDirectoryExists(fullFilePath);
                return;
            }

            var directoryPath = Path.GetDirectoryName(fullFilePath);
            EnsureDirectoryExists(directoryPath);

            // FileMode.Create truncates any existing file with the same name before the entry is
            // written.
            using (var file = new FileStream(fullFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                entry.Extract(file);
        }

        private void EnsureDirectoryExists(string directory)
        {
            // Path.GetDirectoryName returns null for a root path, which ends here as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentNullException("directory");
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }
    }
}
