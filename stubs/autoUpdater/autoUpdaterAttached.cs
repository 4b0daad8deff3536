// Stands in for the product maker's autoUpdater library (not served here). Updates are not fetched
// on this platform: no update is ever ready and nothing is contacted.
using System.Threading;

namespace autoUpdater
{
    public class autoUpdaterAttached
    {
        public autoUpdaterAttached(string proxyUrl, string updateDescriptionUrl, string[] args)
        {
        }

        public bool isUpdateReady => false;

        /// <summary>
        /// Would start the downloaded installer; there is never one here.
        /// </summary>
        public void launchLocalUpdate()
        {
        }

        public void startRegularUpdateChecks(int minutes, CancellationToken ct)
        {
        }
    }
}
