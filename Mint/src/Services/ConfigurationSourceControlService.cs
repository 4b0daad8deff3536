/*
 * Exposes configuration version control as a single-instance service, so one object and one Master
 * serve every call. Each operation forwards to the ConfigurationSourceControl held in Master. Most
 * of them turn an ArgumentException from it into a RestFault with HTTP 404 NotFound. The
 * whole-configuration export clones a commit's working directory into the temp folder, zips it,
 * reads the zip into memory and deletes both temp items before the stream goes back. Restoring a
 * commit schedules a server restart on a background task.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.ServiceModel;
using Mint.Abstractions.Generic;
using Mint.ConfSourceControl;
using Mint.Services;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;

namespace Mint.Services
{
    /// <summary>
    /// Service to commit latest changes
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    internal class ConfigurationSourceControlService : IConfigurationSourceControlService
    {
        #region Properties
        /// <summary>
        /// Source control engine behind every operation; only the constructor taking an argument
        /// sets it.
        /// </summary>
        ConfigurationSourceControl Master { get; }
        #endregion

        #region Constructors
        public ConfigurationSourceControlService(ConfigurationSourceControl master)
        {
            Master = master;
        }

        public ConfigurationSourceControlService()
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Method, commits only those configuration files, that had had changes after last commit, returns commit Sha
        /// </summary>
        public string CreateConfigurationRestorePoint(string commitMessage)
        {
            // There is no try/catch here, so exceptions from Master.Commit are not mapped to a
            // NotFound fault as they are in the other methods.
            return Master.Commit(commitMessage);
        }

        /// <summary>
        /// Retrieves a whole server configuration
        /// </summary>
        /// <param name="commitSha">Sha of commit to retrieve</param>
        /// <returns>Returns a ZIP archive with uncompressed configuration files</returns>
        [Obsolete]
        public Stream GetFullServerConfigurationAsZip(string commitSha)
        {
            // A fresh GUID in both temp names keeps concurrent exports on the shared instance from
            // using the same zip file or directory.
            var randomTempFiller = Guid.NewGuid();

            var exportArchivePath = Path.Combine(ApplicationFolders.TempFolder, "WholeCongfigurationZip" + randomTempFiller + ".zip");

            // Clears any zip already at this path, since ZipFile.CreateFromDirectory throws when
            // its destination exists; File.Delete does nothing when there is no file.
            File.Delete(exportArchivePath);

            // The commit sha becomes part of a path, for example
            // TempFolder/WholeCongfigurationZip<guid>abc12 for sha "abc12", so a sha with
            // separators or ".." could point elsewhere; the next check catches that.
            var exportDirPath = Path.Combine(ApplicationFolders.TempFolder, "WholeCongfigurationZip" + randomTempFiller + commitSha);


            try
            {
                // A path outside the temp folder raises ArgumentException, which the catch below
                // turns into the same 404 fault as an unknown sha from the clone.
                if (!IsInsideFolder(ApplicationFolders.TempFolder, exportDirPath))
                    throw new ArgumentException("Invalid commit sha: " + commitSha, nameof(commitSha));

                Master.CloneWholeWorkingDirSnaphsot(commitSha, exportDirPath);
            }
            catch (ArgumentException ex)
            {
                throw RestFault.Create(ex.Message, System.Net.HttpStatusCode.NotFound);
            }

            try
            {
                // The archive is read fully into memory so the finally block can delete the temp
                // files before the caller reads the returned stream.
                ZipFile.CreateFromDirectory(exportDirPath, exportArchivePath);

                return SerializationHelpers.ToStream(File.ReadAllBytes(exportArchivePath));
            }
            finally
            {
                // Runs on success and on failure; the existence check is there because
                // Directory.Delete throws for a missing directory.
                if (Directory.Exists(exportDirPath))
                    Directory.Delete(exportDirPath, true);
                File.Delete(exportArchivePath);
            }
        }

        /// <summary>
        /// Both paths are normalised with Path.GetFullPath before comparing. The trailing separator
        /// keeps base C:\Temp from matching C:\TempOther. The comparison ignores case, and a null
        /// or empty base means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;

            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Retrieves a one server configuration files
        /// </summary>
        public Stream GetSingleFile(ConfSourceControlFileID id)
        {
            try
            {
                // ArgumentException from Master, for example an unknown file or commit, becomes a
                // 404 fault.
                return SerializationHelpers.ToStream(Master.GetFileSnaphsot(id.File, id.CommitSha));
            }
            catch (ArgumentException ex)
            {
                throw RestFault.Create(ex.Message, System.Net.HttpStatusCode.NotFound);
            }
        }

        public Stream GetFullServerConfigurationAsZip2(string commitSha)
        {
            // Forwards to the obsolete export, so both operations share the same temp handling and
            // faults.
            return GetFullServerConfigurationAsZip(commitSha);
        }

        public ConfSourceControlHistory GetAllCommitsHistory()
        {
            return Master.GetCommitsHistory();
        }

        public ConfSourceControlCommitFullInfo GetFullCommitInfo(string commitSha)
        {
            try
            {
                return Master.GetFullCommitInfo(commitSha);
            }
            catch (ArgumentException ex)
            {
                throw RestFault.Create(ex.Message, System.Net.HttpStatusCode.NotFound);
            }
        }

        public void RestoreConfigurationToCommit(ConfigurationRestoreSettings commitMessage)
        {
            try
            {
                // The restore finishes before the reply is sent; an ArgumentException here becomes
                // a 404 and no restart is scheduled.
                Master.RestoreConfigurationToPreviousCommit(commitMessage);
            }
            catch (ArgumentException ex)
            {
                throw RestFault.Create(ex.Message, System.Net.HttpStatusCode.NotFound);
            }
            // The server reloads from the restored files after the reply has gone out.
            Task.Run(async () =>
            {
                await Task.Delay(500);
                // StopAll has to complete before MainAsNewTask starts the server again. The task
                // is not awaited, so the caller never sees how the restart goes.
                MintServer.Default.StopAll(true);
                await MintServer.Default.MainAsNewTask();
            });
        }

        public ConfSourceControlCommitFullInfo CompareTwoCommits(string BaseCommitSha, string BCommitSha)
        {
            try
            {
                return Master.CompareTwoCommits(BaseCommitSha, BCommitSha);
            }
            catch (ArgumentException ex)
            {
                throw RestFault.Create(ex.Message, System.Net.HttpStatusCode.NotFound);
            }
        }

        public ConfSourceControlCommitFullInfo CompareCommitToCurrentState(string commitSha)
        {
            // Goes through CompareTwoCommits, so the same ArgumentException-to-404 mapping
            // applies.
            return CompareTwoCommits(string.Empty, commitSha);
        }

        #endregion

    }
}
