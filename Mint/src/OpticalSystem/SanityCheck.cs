/*
 * A sanity-check finding with a message, a criticality flag and a logical path stored root first.
 * An item starts with only the last path element. As the finding passes outward, callers prepend
 * parent elements with AddPath, or with AddPathItem over a whole collection, and CheckMatch tests
 * whether a given path is a prefix.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Mint.OpticalSystem
{
    public class SanityCheckItem
    {
        public string Description { get; set; } = "";
        private List<string> _LogicalPath { get; set; } = new List<string>();
        public bool IsCritical { get; set; }

        /// <summary>
        /// currently not used
        /// </summary>
        [System.Obsolete("currently not used")]
        public int Code { get; set; }

        public SanityCheckItem(string description, string pathLastItem, bool isCritical = true)
        {
            Description = description;
            _LogicalPath.Add(pathLastItem);
            IsCritical = isCritical;
        }

        public SanityCheckItem()
        {
        }

        public string JoinedLogicalPath => string.Join("=>", LogicalPath);
        /// <summary>
        /// Returns a copy, so callers cannot alter the stored path.
        /// </summary>
        public List<string> LogicalPath => new List<string>(_LogicalPath);

        public void AddPath(string path)
        {
            // Inserting at index 0 keeps the root first as outer levels are added.
            _LogicalPath.Insert(0, path);
        }

        /// <summary>
        /// Matches a prefix from the root: A=&gt;B=&gt;C matches ("A","B") but not ("B"), and
        /// calling it with no arguments matches any item.
        /// </summary>
        public bool CheckMatch(params string[] paths)
        {
            if (paths.Length > LogicalPath.Count) return false;
            for (int i = 0; i < paths.Length; i++)
            {
                if (paths[i] != LogicalPath[i]) return false;
            }
            return true;
        }
    }

    public static class SanityCheckItemExtensions
    {
        public static void AddPathItem(this IEnumerable<SanityCheckItem> items, string path)
        {
            foreach (var item in items)
            {
                item.AddPath(path);
            }
        }
    }
}
