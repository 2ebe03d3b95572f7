using System;

namespace AuraGraphiteStudio.Core
{
    // SKELETON — filled in by the updater work.
    public static class UpdaterService
    {
        public static StudioUpdateInfo LoadCachedUpdate(StudioConfig cfg) { throw new NotImplementedException(); }
    }

    public static class SilentStudioUpdater
    {
        public static StudioUpdateInfo Check() { throw new NotImplementedException(); }
        public static string DownloadAndVerify(StudioUpdateInfo info) { throw new NotImplementedException(); }
    }
}
