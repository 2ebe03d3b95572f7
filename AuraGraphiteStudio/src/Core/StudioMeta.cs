using System;
using System.IO;

namespace AuraGraphiteStudio.Core
{
    /// <summary>Папки студии в профиле пользователя; каждая создаётся при обращении.</summary>
    public static class StudioMeta
    {
        public const string Version = "2.0.0";

        /// <summary>%LocalAppData%\AURA\GraphiteStudio\data — рядом с папкой app, которую ставит установщик.</summary>
        public static string DataRoot
        {
            get { return Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AURA", "GraphiteStudio", "data")); }
        }

        /// <summary>Сгенерированные PNG и локальные обложки (галерея).</summary>
        public static string OutputImagesDir
        {
            get { return Ensure(Path.Combine(DataRoot, "images")); }
        }

        private static string Ensure(string dir)
        {
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
