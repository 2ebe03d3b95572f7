using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AuraGraphiteStudio.Core
{
    /// <summary>Настройки студии: studio_config.json в каталоге данных.</summary>
    public sealed class StudioConfig
    {
        public string DeviceId { get; set; }
        public string ServerBaseOverride { get; set; }
        public string LastModelId { get; set; }
        public string LastImageModelId { get; set; }
        public bool NightTurboEnabled { get; set; }
        public int NightStartHour { get; set; }
        public int NightEndHour { get; set; }
        /// <summary>0 = авто.</summary>
        public int MaxGpuTempC { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool SilentAutoUpdate { get; set; }

        public StudioConfig()
        {
            DeviceId = "";
            ServerBaseOverride = "";
            LastModelId = "aura-ru-pro";
            LastImageModelId = "z-image-turbo";
            NightStartHour = 1;
            NightEndHour = 8;
            MinimizeToTray = true;
            SilentAutoUpdate = true;
        }

        private static string ConfigPath { get { return Path.Combine(StudioMeta.DataRoot, "studio_config.json"); } }

        /// <summary>Нет файла или он повреждён — настройки по умолчанию.</summary>
        public static StudioConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    StudioConfig cfg = new JavaScriptSerializer().Deserialize<StudioConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8));
                    if (cfg != null) return cfg;
                }
            }
            catch { }
            return new StudioConfig();
        }

        public void Save()
        {
            // Ошибка записи не роняет окно: настройки останутся в памяти до следующего сохранения.
            try { File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(this), Encoding.UTF8); }
            catch { }
        }
    }
}
