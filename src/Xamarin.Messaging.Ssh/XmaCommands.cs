/*
 * Base for commands that install and check a remote agent over SSH. InstallAsync uploads a local
 * zip, makes sure the remote install folder exists, unzips it there and then calls
 * VerifyInstallationAsync. That method compares the remote folder's hashes with MD5 hashes
 * computed from the same zip locally. GetLocalChecksum produces the local hashes by unpacking the
 * zip into a temporary folder with UnzipFile, and it caches the hash list in a file keyed by zip
 * name and version unless developer mode is on. Other helpers locate local files, quote shell
 * arguments, and look for process markers or running processes on the remote machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Renci.SshNet;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Ssh
{
    public abstract class XmaCommands
    {
        private static readonly ITracer tracer = Tracer.Get<XmaCommands>();
        protected readonly ISshCommandRunner runner;
        protected readonly ISshCommands commands;
        protected readonly IMessagingFileManager fileManager;
        protected readonly bool developerMode;

        public XmaCommands(ISshCommandRunner runner, ISshCommands commands,
            IMessagingFileManager fileManager, bool developerMode)
        {
            this.runner = runner;
            this.commands = commands;
            this.fileManager = fileManager;
            this.developerMode = developerMode;
        }

        /// <summary>
        /// Returns true only when upload, unzip and verification all succeed; any exception along
        /// the way is traced and turned into false, so callers never see it thrown.
        /// </summary>
        protected virtual async Task<bool> InstallAsync(string localZipFile, string serverZipFile,
            string serverInstallPath, string version, string uploaderDescription)
        {
            bool success = false;
            try
            {
                using (FileStream stream = new FileStream(localZipFile, FileMode.Open, FileAccess.Read))
                {
                    tracer.Verbose(Properties.Resources.XmaCommands_Upload_Starting, serverZipFile);

                    success = await fileManager.UploadFileAsync(stream, serverZipFile, true, 3, uploaderDescription, true, false)
                        .ConfigureAwait(false);
                    if (success)
                    {
                        // The install folder is created only when missing, so the unzip step has a
                        // destination.
                        bool serverPathExists = await commands.DirectoryExistsAsync(serverInstallPath).ConfigureAwait(false);
                        if (!serverPathExists)
                        {
                            tracer.Verbose(Properties.Resources.XmaCommands_Upload_CreatingDir,
                                serverInstallPath, serverZipFile);

                            await commands.CreateDirectoryAsync(serverInstallPath).ConfigureAwait(false);
                        }

                        tracer.Verbose(Properties.Resources.XmaCommands_Upload_Unzipping,
                            serverZipFile, serverInstallPath);

                        await commands.UnzipAsync(serverZipFile, serverInstallPath).ConfigureAwait(false);

                        // Verification replaces the upload result, so a successful upload with
                        // mismatched hashes still reports failure.
                        success = await VerifyInstallationAsync(localZipFile, serverInstallPath, version).ConfigureAwait(false);
                    }

                    string message = success
                        ? string.Format(Properties.Resources.XmaCommands_Upload_Successfully, serverZipFile)
                        : string.Format(Properties.Resources.XmaCommands_Upload_Error, serverZipFile);

                    tracer.Verbose(message);

                    return success;
                }
            }
            catch (Exception e)
            {
                tracer.Error(e, Properties.Resources.XmaCommands_Install_Error, localZipFile);

                return false;
            }
        }

        /// <summary>
        /// Returns false when the remote folder is missing, the remote checksum command prints
        /// nothing, or no local hashes are available; exceptions are traced and also become false.
        /// </summary>
        protected virtual async Task<bool> VerifyInstallationAsync(string zipFile, string serverPath,
            string version)
        {
            try
            {
                // Check server directory exists
                bool serverDirectoryExists = await commands.DirectoryExistsAsync(serverPath).ConfigureAwait(false);
                if (!serverDirectoryExists)
                {
                    tracer.Info(Properties.Resources.XmaCommands_ServerChecksum_ServerNotExists,
                        serverPath);
                    return false;
                }

                // Compute checksum of uploaded files
                string serverChecksumOutput = await commands.GetDirectoryChecksumAsync(serverPath).ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverChecksumOutput))
                {
                    tracer.Warn(Properties.Resources.XmaCommands_ServerChecksum_CantVerify,
                        serverPath);
                    return false;
                }

                // Developer mode bypasses the cached hash file and unpacked folder, so hashes are
                // recomputed from the current zip.
                bool useCache = !developerMode;
                string localChecksumFilename = GetLocalChecksumFileName(zipFile, version);
                var localChecksum = GetLocalChecksum(zipFile, version, useCache);
                if (localChecksum == null || localChecksum.Any() == false)
                {
                    tracer.Warn(Properties.Resources.XmaCommands_LocalChecksum_CantVerify,
                        localChecksumFilename);
                    return false;
                }

                // Each non-blank local hash only has to appear somewhere in the remote output,
                // ignoring case; for example a local line " AB12 " becomes "ab12" and matches if
                // the lowercased output contains "ab12". Order and extra remote lines do not
                // matter, but one missing hash fails the whole check.
                foreach (string line in localChecksum)
                {
                    if (!string.IsNullOrEmpty(line) &&
                        !serverChecksumOutput.ToLowerInvariant().Contains(line.Trim().ToLowerInvariant()))
                    {
                        tracer.UserWarn(Properties.Resources.XmaCommands_Verify_Checksum_Failed,
                            serverPath, localChecksumFilename);
                        return false;
                    }
                }

                tracer.Verbose(Properties.Resources.XmaCommands_Verify_Checksum_Succeeded, serverPath);
                return true;
            }
            catch (Exception e)
            {
                tracer.Error(e, Properties.Resources.XmaCommands_Verify_Error, zipFile);
                return false;
            }
        }

        /// <summary>
        /// Reads the remote process output and checks for the session's failure marker first, so
        /// that marker throws a MessagingException carrying the whole output even if the success
        /// marker is also present. Returns false when neither marker appears, including when the
        /// output is empty.
        /// </summary>
        protected async Task<bool> CheckProcessInitializationAsync(string sessionId, string exeFile, StartOptions options)
        {
            string cmdOutput = await commands.QueryProcessOutputAsync(exeFile, options).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(cmdOutput) && cmdOutput.Contains(
                    MessagingConstants.GetProcessFailedMessage(sessionId)))
            {
                throw new MessagingException(cmdOutput);
            }

            if (!string.IsNullOrEmpty(cmdOutput) && cmdOutput.Contains(MessagingConstants.GetProcessInitializedMessage(sessionId)))
            {
                tracer.Verbose(Properties.Resources.XmaCommands_ProcessInitialization_Successfully,
                    exeFile);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers rootPath combined with fileName; when that file is absent it falls back to the
        /// same name beside the running application, and if neither exists it returns the first
        /// path unchanged rather than null.
        /// </summary>
        protected string GetFilePath(string rootPath, string fileName)
        {
            string zipPath = Path.Combine(rootPath, fileName);
            if (!File.Exists(zipPath))
            {
                // In some cases include the zip file path may be not
                // passed as a param, therefore check in at the current
                // base directory level
                string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (File.Exists(localPath))
                {
                    zipPath = localPath;
                }
            }

            return zipPath;
        }

        /// <summary>
        /// Lists all processes, filters them by the quoted pattern and drops the grep line itself,
        /// then also requires the output to contain the pattern text literally, since grep reads
        /// the pattern as a regular expression.
        /// </summary>
        protected async Task<bool> CheckRemoteProcessRunningAsync(string processPattern)
        {
            var runResult =
                await runner.ExecuteCommandAsync("ps -A | grep " + QuoteShellArgument(processPattern) + " | grep -v grep", true)
                    .ConfigureAwait(false);
            return runResult.Succeeded() &&
                   !string.IsNullOrEmpty(runResult.Result) &&
                   runResult.Result.Contains(processPattern);
        }

        /// <summary>
        /// Wraps the value in single quotes and rewrites each embedded quote as '\'' so the shell
        /// sees one literal word; for example it's becomes 'it'\''s', and null becomes ''.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Builds a cache root under the temp path per zip name, for example "agent.zip" maps to
        /// Xamarin\XMA\agent there.
        /// </summary>
        private string GetLocalXmaCacheDirectory(string zipFile)
        {
            string zipFileName = Path.GetFileNameWithoutExtension(zipFile);
            string directoryPath = Path.Combine(Path.GetTempPath(), "Xamarin", "XMA", zipFileName);
            return directoryPath;
        }

        /// <summary>
        /// The hash list lives in the same cache root as the unpacked folders and is named by zip
        /// and version, for example agent.1.2.md5 for agent.zip and version "1.2".
        /// </summary>
        private string GetLocalChecksumFileName(string zipFile, string version)
        {
            string zipFileName = Path.GetFileNameWithoutExtension(zipFile);
            string directoryPath = Path.Combine(Path.GetTempPath(), "Xamarin", "XMA", zipFileName);
            string fileName = Path.Combine(directoryPath, $"{zipFileName}.{version}.md5");
            return fileName;
        }

        /// <summary>
        /// Compute the checksum list for the uncompressed files of the
        /// provided zipped file.
        /// </summary>
        /// <returns>Checksum list of all files.</returns>
        /// <param name="zipFile">Zip file.</param>
        /// <param name="version">Version.</param>
        /// <param name="useCache">If set to <c>true</c> use cache.</param>
        private IEnumerable<string> GetLocalChecksum(string zipFile, string version, bool useCache)
        {
            var zipDirectory = GetLocalXmaCacheDirectory(zipFile);
            var checksumFilename = GetLocalChecksumFileName(zipFile, version);

            // A cached list is read lazily line by line, so the file is opened only when the
            // caller enumerates it.
            if (useCache && File.Exists(checksumFilename))
            {
                return File.ReadLines(checksumFilename);
            }

            var unzippedDirectory = GetUnzippedDirectory(zipFile, version, zipDirectory, useCache);
            var results = new List<string>();

            using (MD5 md5 = MD5.Create())
            {
                // Files are sorted by full path so the list is written in the same order from run
                // to run.
                var files = Directory.GetFiles(unzippedDirectory, "*", SearchOption.AllDirectories).OrderBy(x => x);

                tracer.Verbose(Properties.Resources.XmaCommands_LocalChecksum_Computing,
                                           zipFile,
                                           unzippedDirectory,
                                           files.Count());

                foreach (var filePath in files)
                {
                    using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // Each entry is the file's 16-byte MD5 written as 32 lowercase hex
                        // characters, which suits the lowercased comparison in
                        // VerifyInstallationAsync.
                        results.Add(string.Concat(md5.ComputeHash(stream).Select(x => x.ToString("x2"))));
                    }
                }
            }

            // The write depends on the unzip having created the cache root as the parent of the
            // version folder; the unpacked folder is then deleted, leaving only the hash file as
            // the cache.
            File.WriteAllLines(checksumFilename, results);
            Directory.Delete(unzippedDirectory, true);

            return results;
        }

        /// <summary>
        /// Ensures the zipped file is unzipped into a cached direcotry.
        /// It returns the unzipped folder.
        /// </summary>
        /// <param name="file">Zip file.</param>
        /// <param name="version">XMA Version.</param>
        /// <param name="rootDirectory">Root directory.</param>
        /// <param name="useCache">Use cached files.</param>
        private string GetUnzippedDirectory(string file, string version, string rootDirectory, bool useCache)
        {
            // The zip is unpacked into the cache root plus the version, so different versions of
            // the same zip do not share files.
            string unzippedDirectory = Path.Combine(rootDirectory, version);

            // Without caching the zip is unpacked again even if the folder exists, overwriting
            // files in place.
            if (!useCache || !Directory.Exists(unzippedDirectory))
            {
                tracer.Verbose(Properties.Resources.XmaCommands_Unzip_Local_File, file, unzippedDirectory);

                using (UnzipFile zip = new UnzipFile(file))
                {
                    zip.Unzip(unzippedDirectory);
                }
            }

            return unzippedDirectory;
        }
    }
}
