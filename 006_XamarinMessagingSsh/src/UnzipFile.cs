/*
 * Extracts a zip archive into a folder and rejects any entry that resolves outside it. The archive
 * is opened in the constructor and held until Dispose. Unzip creates the target folder, then
 * writes each entry: it recreates directories, sets their last write times and overwrites existing
 * files.
 */
using System;
using System.IO;
using Ionic.Zip;

namespace Xamarin.Messaging.Ssh
{
    public class UnzipFile : IDisposable
    {
        private ZipFile zip;
        private bool disposed;
        
        public UnzipFile(string fileName)
        {
            zip = OpenZipFile(fileName);
        }
        
        public void Unzip(string directory)
        {
            if (disposed)
                throw new ObjectDisposedException("UnzipFile");

            if (string.IsNullOrEmpty(directory))
                throw new ArgumentNullException("directory");

            EnsureDirectoryExists(directory);

            foreach(var entry in zip)
                UnzipEntry(directory, entry);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if(disposed)
                return;

            if(disposing)
            {
                if(zip != null)
                {
                    zip.Dispose();
                    zip = null;
                }
                disposed = true;
            }
        }

        private ZipFile OpenZipFile(string fileName)
        {
            var zipFile = new ZipFile();
            // Looking up entries by name is case-sensitive.
            zipFile.CaseSensitiveRetrieval = true;
            zipFile.Initialize(fileName);
            return zipFile;
        }

        private void UnzipEntry(string baseDirectory, ZipEntry entry)
        {
            if (string.IsNullOrEmpty(entry.FileName))
                return;

            // A trailing separator is added so the prefix test below cannot accept a sibling
            // folder, e.g. C:\out2\a.txt against base C:\out.
            var basePath = Path.GetFullPath(baseDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                basePath += Path.DirectorySeparatorChar;

            // GetFullPath resolves .. segments, e.g. base C:\out\ with entry ../x.txt gives
            // C:\x.txt.
            var fileName = Path.GetFullPath(Path.Combine(basePath, entry.FileName));

            // A resolved path outside the base throws IOException, which also stops extraction of
            // any remaining entries. A path equal to the base without its trailing separator is
            // allowed.
            if (!fileName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(fileName + Path.DirectorySeparatorChar, basePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException(string.Format("The zip entry '{0}' is outside the target directory.", entry.FileName));

            if (entry.IsDirectory)
            {
                EnsureDirectoryExists(fileName);
                Directory.SetLastWriteTime(fileName, entry.LastModified);
                return;
            }

            var directory = Path.GetDirectoryName(fileName);
            EnsureDirectoryExists(directory);
            // The parent folder, not the file, receives the entry's timestamp.
            Directory.SetLastWriteTime(directory, entry.LastModified);

            // FileMode.Create replaces an existing file of the same name.
            using (var output = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                entry.Extract(output);
        }

        private void EnsureDirectoryExists(string directory)
        {
            if(string.IsNullOrEmpty(directory))
                throw new ArgumentNullException("directory");

            if(!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }
    }
}
