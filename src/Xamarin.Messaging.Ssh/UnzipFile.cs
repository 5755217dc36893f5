/*
 * Opens a zip archive with DotNetZip when constructed and extracts its entries into a target
 * folder on Unzip, rebuilding the folder structure and stamping folders with entry modification
 * times. Unzip walks the archive and hands each entry to UnzipEntry, which calls
 * EnsureDirectoryExists for every folder it writes into. The archive stays open until Dispose
 * releases it, so the object has to be disposed once extraction is done.
 */
using System;
using System.IO;
using Ionic.Zip;

namespace Xamarin.Messaging.Ssh
{
    internal class UnzipFile : IDisposable
    {
        private ZipFile zip;
        private bool disposed;

        public UnzipFile(string fileName)
        {
            // The archive is opened here, so a missing or unreadable file fails in the constructor
            // rather than in Unzip.
            zip = OpenZipFile(fileName);
        }

        public void Unzip(string directory)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("UnzipFile");
            }

            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }

            EnsureDirectoryExists(directory);

            foreach (ZipEntry entry in zip)
            {
                UnzipEntry(directory, entry);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing && zip != null)
            {
                zip?.Dispose();
                zip = null;
            }
        }

        private ZipFile OpenZipFile(string fileName)
        {
            ZipFile zipFile = new ZipFile
            {
                CaseSensitiveRetrieval = true 
            };
            zipFile.Initialize(fileName);
            return zipFile;
        }

        private void UnzipEntry(string baseDirectory, ZipEntry entry)
        {
            // Entries with no name are skipped, so nothing is combined with the base directory
            // alone.
            if (string.IsNullOrEmpty(entry.FileName))
            {
                return;
            }

            string entryFileName = Path.GetFullPath(Path.Combine(baseDirectory, entry.FileName));
            string fullBaseDirectory = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (!entryFileName.StartsWith(fullBaseDirectory, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Zip entry '" + entry.FileName + "' is outside the target directory.");
            }

            if (entry.IsDirectory)
            {
                EnsureDirectoryExists(entryFileName);

                // ensure folders have the correct timestamp
                Directory.SetLastWriteTime(entryFileName, entry.LastModified);

                return;
            }

            // For a file entry such as "bin/app.dll" extracted under "C:\out", this yields
            // "C:\out\bin", which is created before the file is written.
            string entryFilePath = Path.GetDirectoryName(entryFileName);
            EnsureDirectoryExists(entryFilePath);

            // ensure folders have the correct timestamp
            Directory.SetLastWriteTime(entryFilePath, entry.LastModified);

            // FileMode.Create truncates any existing file, so extracting again over the same
            // folder overwrites earlier contents.
            using (FileStream stream = new FileStream(entryFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                entry.Extract(stream);
            }
        }

        private void EnsureDirectoryExists(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
