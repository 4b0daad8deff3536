/*
 * Checks the commit history that ConfigurationSourceControl keeps over a configuration folder.
 * Each test gets its own temporary folder, named with a new GUID. A single file, Motors.json, is
 * written, committed, changed and restored. The tests read the history back as log entries,
 * per-commit additions and deletions, file snapshots and full working-folder snapshots, and they
 * check that unknown commits or files are rejected with ArgumentException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Mint.ConfSourceControl;
using Mint.Services;
using Xunit;

namespace Mint.Tests.Mint
{
    public class ConfigurationSourceControlTests : IDisposable
    {
        private readonly string Folder = Path.Combine(Path.GetTempPath(), "MintConfHistory" + Guid.NewGuid());

        public void Dispose()
        {
            foreach (var file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
            {
                // Attributes are reset to normal first, so that read-only files inside the history
                // folder do not stop the recursive delete.
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(Folder, true);
        }

        private string Motors => Path.Combine(Folder, "Motors.json");

        [Fact]
        public void HistoryRecordsChangesAndRestoresAnEarlierCommit()
        {
            var history = new ConfigurationSourceControl(Folder);
            File.WriteAllText(Motors, "{\"Speed\":1}\n");
            var first = history.Commit("first");
            File.WriteAllText(Motors, "{\"Speed\":2}\n");

            Assert.Equal("Motors.json", history.GetCommitsHistory().UnCommitedChanges.Single().FileName);
            var second = history.Commit("second");
            // A commit with nothing changed creates no new entry and returns the SHA of the latest
            // commit.
            Assert.Equal(second, history.Commit("nothing changed"));

            var log = history.GetCommitsHistory();
            // The log lists commits newest first.
            Assert.Equal(new[] { second, first }, log.Entries.Select(e => e.CommitSHA));
            Assert.Empty(log.UnCommitedChanges);
            var change = history.GetFullCommitInfo(second).Changes.Single();
            Assert.Equal("{\"Speed\":2}\n", change.Additions);
            Assert.Equal("{\"Speed\":1}\n", change.Deletions);
            Assert.Equal("{\"Speed\":1}\n", Encoding.UTF8.GetString(history.GetFileSnaphsot("Motors.json", first)));

            var settings = new ConfigurationRestoreSettings { CommitSha = first };
            settings.FilesToRestore.Add("Motors.json");
            history.RestoreConfigurationToPreviousCommit(settings);
            Assert.Equal("{\"Speed\":1}\n", File.ReadAllText(Motors));
            // After the restore, the working file holds Speed 1 again, so the comparison toward
            // the second commit shows Speed 2 as an addition.
            var toSecond = history.CompareTwoCommits("", second).Changes.Single();
            Assert.Equal("{\"Speed\":2}\n", toSecond.Additions);

            var snapshot = Path.Combine(Folder, "snapshot");
            history.CloneWholeWorkingDirSnaphsot(second, snapshot);
            Assert.Equal("{\"Speed\":2}\n", File.ReadAllText(Path.Combine(snapshot, "Motors.json")));
        }

        [Fact]
        public void UnknownCommitOrFileIsAnArgumentError()
        {
            var history = new ConfigurationSourceControl(Folder);
            File.WriteAllText(Motors, "{}");
            var sha = history.Commit("first");

            // A well-formed 40-hex SHA that is not in the history is rejected in the same way as a
            // malformed one.
            Assert.Throws<ArgumentException>(() => history.GetFullCommitInfo("0123456789abcdef0123456789abcdef01234567"));
            Assert.Throws<ArgumentException>(() => history.GetFileSnaphsot("General.json", sha));
            Assert.Throws<ArgumentException>(() => history.CompareTwoCommits("not a sha", sha));
        }
    }
}
