// Stand-in for the app store, behind Xam.Plugin.LatestVersion and Plugin.StoreReview (not served by
// NuGet here). The store's latest version is the installed one unless a test's own call sets
// StoreVersion; opening the store or its review page shows on the phone's console.
using System;
using System.Threading.Tasks;

namespace Plugin.LatestVersion
{
    public class LatestVersion
    {
        /// <summary>Set by the platform head (the phone stand-in) from the app's version.</summary>
        public string InstalledVersion { get; set; }

        /// <summary>The store's latest version; null means the installed one.</summary>
        public string StoreVersion { get; set; }

        public Task<bool> IsUsingLatestVersion() =>
            Task.FromResult(StoreVersion == null || new Version(InstalledVersion) >= new Version(StoreVersion));

        public Task OpenAppInStore()
        {
            Console.WriteLine($"[store] app page opened (latest {StoreVersion ?? InstalledVersion})");
            return Task.CompletedTask;
        }
    }

    public static class CrossLatestVersion
    {
        public static LatestVersion Current { get; } = new LatestVersion();
    }
}

namespace Plugin.StoreReview
{
    public class StoreReview
    {
        public void OpenStoreReviewPage(string appId) => Console.WriteLine($"[store] review page opened for {appId}");
    }

    public static class CrossStoreReview
    {
        public static StoreReview Current { get; } = new StoreReview();
    }
}
