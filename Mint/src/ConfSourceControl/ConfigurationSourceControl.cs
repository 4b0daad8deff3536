using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibGit2Sharp;
using Mint.Services;

namespace Mint.ConfSourceControl
{
    /// <summary>
    /// Keeps the history of the configuration folder in a git repository inside that folder.
    /// Commits, snapshots, comparisons and restores all work on that repository. An unknown
    /// commit sha or file name raises ArgumentException (the REST service answers 404 to it).
    /// </summary>
    public class ConfigurationSourceControl
    {
        private readonly object _Lock = new object();

        /// <summary>
        /// The folder whose files are tracked.
        /// </summary>
        public string WorkingDirectory { get; }

        /// <summary>
        /// Creates the repository in the folder when there is none yet.
        /// </summary>
        public ConfigurationSourceControl(string workingDirectory)
        {
            WorkingDirectory = Path.GetFullPath(workingDirectory);
            Directory.CreateDirectory(WorkingDirectory);
            if (!Repository.IsValid(WorkingDirectory))
            {
                Repository.Init(WorkingDirectory);
            }
        }

        /// <summary>
        /// Commits the files changed since the last commit. Returns the sha of the new commit, or
        /// of the last one when nothing changed ("" when there is no commit at all).
        /// </summary>
        public string Commit(string message)
        {
            lock (_Lock)
            {
                using (var repo = new Repository(WorkingDirectory))
                {
                    Commands.Stage(repo, "*");
                    if (!repo.RetrieveStatus().IsDirty)
                    {
                        return repo.Head.Tip?.Sha ?? "";
                    }
                    var signature = new Signature(Environment.MachineName, Environment.MachineName + "@localhost", DateTimeOffset.Now);
                    return repo.Commit(message ?? "", signature, signature).Sha;
                }
            }
        }

        /// <summary>
        /// Writes every file of the commit into targetDirectory.
        /// </summary>
        public void CloneWholeWorkingDirSnaphsot(string commitSha, string targetDirectory)
        {
            lock (_Lock)
            {
                using (var repo = new Repository(WorkingDirectory))
                {
                    foreach (var entry in AllBlobs(GetCommit(repo, commitSha).Tree))
                    {
                        var path = Path.Combine(targetDirectory, entry.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, ReadBlob((Blob)entry.Target));
                    }
                }
            }
        }

        /// <summary>
        /// The content of one file (path relative to the configuration folder) as it was in the
        /// commit.
        /// </summary>
        public byte[] GetFileSnaphsot(string file, string commitSha)
        {
            lock (_Lock)
            {
                using (var repo = new Repository(WorkingDirectory))
                {
                    var entry = GetCommit(repo, commitSha)[(file ?? "").Replace('\\', '/')];
                    if (entry?.Target is Blob blob)
                    {
                        return ReadBlob(blob);
                    }
                    throw new ArgumentException("File " + file + " is not in commit " + commitSha, nameof(file));
                }
            }
        }

        /// <summary>
        /// All commits, newest first, and the files changed since the last commit.
        /// </summary>
        public ConfSourceControlHistory GetCommitsHistory()
        {
            lock (_Lock)
            {
                using (var repo = new Repository(WorkingDirectory))
                {
                    var entries = repo.Head.Tip == null ? new List<ConfSourceControlCommit>()
                        : repo.Commits.Select(c => new ConfSourceControlCommit { CommitSHA = c.Sha, Time = c.Author.When.UtcDateTime, Description = c.Message }).ToList();
                    var changes = repo.RetrieveStatus(new StatusOptions())
                        .Where(s => s.State != FileStatus.Unaltered && s.State != FileStatus.Ignored)
                        .Select(s => new ConfSourceControlFileChanges { FileName = s.FilePath, Additions = "", Deletions = "" })
                        .ToList();
                    if (repo.Head.Tip != null)
                    {
                        var lineChanges = ToChanges(repo.Diff.Compare<Patch>(repo.Head.Tip.Tree, DiffTargets.WorkingDirectory), false).ToDictionary(c => c.FileName);
                        changes = changes.Select(c => lineChanges.TryGetValue(c.FileName, out var l) ? l : c).ToList();
                    }
                    return new ConfSourceControlHistory(entries, changes);
                }
            }
        }

        /// <summary>
        /// The commit with the changes it made to its parent (to nothing for the first commit).
        /// </summary>
        public ConfSourceControlCommitFullInfo GetFullCommitInfo(string commitSha)
        {
            lock (_Lock)
            {
                using (var repo = new Repository(WorkingDirectory))
                {
                    var commit = GetCommit(repo, commitSha);
                    var patch = repo.Diff.Compare<Patch>(commit.Parents.FirstOrDefault()?.Tree, commit.Tree);
                    return ToFullInfo(commit, ToChanges(patch, false));
                }
            }
        }

        /// <summary>
        /// Puts the listed files (all files of the commit when the list is empty) back in the
        /// state of the commit.
        /// </summary>
        public void RestoreConfigurationToPreviousCommit(ConfigurationRestoreSettings settings)
        {
            lock (_Lock)
            {
                using (var repo = new Repository(WorkingDirectory))
                {
                    var commit = GetCommit(repo, settings?.CommitSha);
                    var files = settings.FilesToRestore?.Select(f => f.Replace('\\', '/')).ToList() ?? new List<string>();
                    if (files.Count == 0)
                    {
                        files = AllBlobs(commit.Tree).Select(e => e.Path).ToList();
                    }
                    var missing = files.FirstOrDefault(f => commit[f] == null);
                    if (missing != null)
                    {
                        throw new ArgumentException("File " + missing + " is not in commit " + commit.Sha, nameof(settings));
                    }
                    repo.CheckoutPaths(commit.Sha, files, new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force });
                }
            }
        }

        /// <summary>
        /// The changes that lead from the base commit to commit B. An empty base sha means the
        /// current state of the files.
        /// </summary>
        public ConfSourceControlCommitFullInfo CompareTwoCommits(string baseCommitSha, string bCommitSha)
        {
            lock (_Lock)
            {
                using (var repo = new Repository(WorkingDirectory))
                {
                    var b = GetCommit(repo, bCommitSha);
                    if (string.IsNullOrEmpty(baseCommitSha))
                    {
                        // git compares a tree to the files only in that direction, so the sides
                        // are swapped back here.
                        return ToFullInfo(b, ToChanges(repo.Diff.Compare<Patch>(b.Tree, DiffTargets.WorkingDirectory), true));
                    }
                    return ToFullInfo(b, ToChanges(repo.Diff.Compare<Patch>(GetCommit(repo, baseCommitSha).Tree, b.Tree), false));
                }
            }
        }

        private static Commit GetCommit(Repository repo, string sha)
        {
            Commit commit = null;
            try
            {
                commit = string.IsNullOrWhiteSpace(sha) ? null : repo.Lookup<Commit>(sha);
            }
            catch (LibGit2SharpException)
            {
            }
            return commit ?? throw new ArgumentException("Unknown commit: " + sha, nameof(sha));
        }

        private static IEnumerable<TreeEntry> AllBlobs(Tree tree)
        {
            foreach (var entry in tree)
            {
                if (entry.Target is Tree subTree)
                {
                    foreach (var inner in AllBlobs(subTree))
                        yield return inner;
                }
                else if (entry.Target is Blob)
                {
                    yield return entry;
                }
            }
        }

        private static byte[] ReadBlob(Blob blob)
        {
            using (var stream = blob.GetContentStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static List<ConfSourceControlFileChanges> ToChanges(Patch patch, bool swapSides)
        {
            return patch.Select(p =>
            {
                var added = string.Concat(p.AddedLines.Select(l => l.Content));
                var deleted = string.Concat(p.DeletedLines.Select(l => l.Content));
                return new ConfSourceControlFileChanges { FileName = p.Path, Additions = swapSides ? deleted : added, Deletions = swapSides ? added : deleted };
            }).ToList();
        }

        private static ConfSourceControlCommitFullInfo ToFullInfo(Commit commit, List<ConfSourceControlFileChanges> changes)
        {
            return new ConfSourceControlCommitFullInfo { CommitSHA = commit.Sha, Time = commit.Author.When.UtcDateTime, Description = commit.Message, Changes = changes };
        }
    }
}
