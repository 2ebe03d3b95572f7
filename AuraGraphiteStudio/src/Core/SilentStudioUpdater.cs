using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace AuraGraphiteStudio.Core
{
    /// <summary>The last update answer, kept in update_cache.json so the next start can offer it before any network call.</summary>
    public static class UpdaterService
    {
        internal static string CachePath { get { return Path.Combine(StudioMeta.DataRoot, "update_cache.json"); } }

        /// <summary>
        /// The cached answer, or null when there is none or it is no longer newer than the running
        /// build (the update was installed since). The settings are not consulted: a pending update
        /// is offered at start whatever SilentAutoUpdate says; only the periodic check installs
        /// on its own.
        /// </summary>
        public static StudioUpdateInfo LoadCachedUpdate(StudioConfig cfg)
        {
            try
            {
                if (!File.Exists(CachePath)) return null;
                StudioUpdateInfo info = new JavaScriptSerializer().Deserialize<StudioUpdateInfo>(File.ReadAllText(CachePath, Encoding.UTF8));
                if (info == null || !SilentStudioUpdater.IsNewer(info.LatestVersion)) return null;
                info.Available = true;
                return info;
            }
            catch { return null; }
        }
    }

    public static class SilentStudioUpdater
    {
        /// <summary>
        /// Asks the studio server for its latest version. Never throws: an unreachable server or a
        /// broken answer gives Available = false with the reason in StatusMessage, and the
        /// previous cache stays.
        /// </summary>
        public static StudioUpdateInfo Check()
        {
            // The same server as every other call; StudioApiClient resolves env → config → default.
            string serverBase = new StudioApiClient(StudioConfig.Load(), null).ServerBase;
            try
            {
                HttpWebRequest req = CreateRequest(serverBase + "/studio/v1/update/latest");
                Dictionary<string, object> d;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());

                StudioUpdateInfo info = new StudioUpdateInfo
                {
                    LatestVersion = d != null && d.ContainsKey("latest_version") ? Convert.ToString(d["latest_version"]) : "",
                    DownloadUrl = d != null && d.ContainsKey("download_url") ? Convert.ToString(d["download_url"]) : "",
                    Sha256 = d != null && d.ContainsKey("sha256") ? Convert.ToString(d["sha256"]) : ""
                };
                Version v;
                if (!Version.TryParse(info.LatestVersion, out v) || string.IsNullOrEmpty(info.DownloadUrl) || string.IsNullOrEmpty(info.Sha256))
                {
                    info.StatusMessage = "Сервер обновлений прислал неполный ответ.";
                    return info;
                }
                info.Available = IsNewer(info.LatestVersion);
                info.StatusMessage = info.Available
                    ? "Доступна версия " + info.LatestVersion + " (установлена " + StudioMeta.Version + ")"
                    : "Установлена последняя версия " + StudioMeta.Version;
                // Written whether or not it is newer: a current answer replaces an older offer, and
                // LoadCachedUpdate filters by version anyway.
                try { File.WriteAllText(UpdaterService.CachePath, new JavaScriptSerializer().Serialize(info), Encoding.UTF8); } catch { }
                return info;
            }
            catch (Exception ex)
            {
                return new StudioUpdateInfo { Available = false, StatusMessage = "Сервер обновлений недоступен: " + ex.Message };
            }
        }

        /// <summary>
        /// Downloads the installer to DataRoot\updates and returns its path only when its SHA-256
        /// equals the one the server announced; otherwise the file is deleted and null returned,
        /// so nothing unverified is ever started.
        /// </summary>
        public static string DownloadAndVerify(StudioUpdateInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.DownloadUrl) || string.IsNullOrEmpty(info.Sha256)) return null;
            string dir = Path.Combine(StudioMeta.DataRoot, "updates");
            string name = Path.GetFileName(new Uri(info.DownloadUrl).AbsolutePath);
            if (string.IsNullOrEmpty(name)) name = "AURA_GraphiteStudio_Setup_" + info.LatestVersion + ".exe";
            string path = Path.Combine(dir, name);
            try
            {
                Directory.CreateDirectory(dir);
                HttpWebRequest req = CreateRequest(info.DownloadUrl);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (FileStream fs = File.Create(path))
                    rs.CopyTo(fs);
                if (string.Equals(HardwareSecurity.ComputeFileSha256Safe(path), info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    return path;
            }
            catch { }
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            return null;
        }

        internal static bool IsNewer(string latest)
        {
            Version v;
            return Version.TryParse(latest ?? "", out v) && v > Version.Parse(StudioMeta.Version);
        }

        private static HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Like StudioApiClient: straight to the server, past any system proxy.
            req.Proxy = null;
            req.UserAgent = "AURA-Graphite-Studio/" + StudioMeta.Version;
            req.Timeout = 90000;
            req.ReadWriteTimeout = 90000;
            return req;
        }
    }
}
