/*
 * Keeps the studio's chat history and user prompt templates as JSON files in the data directory
 * and lists generated PNG images. Chats are trimmed to the 25 most recently updated on both load
 * and save, so the file never holds more than that. Custom prompts are loaded, deduplicated by
 * name and saved back as a list capped at 20, with the newest first. Read and write errors are
 * swallowed: loads then return empty lists and saves do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using AuraGraphiteStudio.Core;

namespace AuraGraphiteStudio
{
    /// <summary>
    /// Сохранённый диалог студии (хранится в chats_v2.json в каталоге данных).
    /// </summary>
    public sealed class SavedChatSession
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Platform { get; set; }
        public string ModelId { get; set; }
        public long UpdatedUnix { get; set; }
        public List<ChatTurn> Turns { get; set; }

        public SavedChatSession()
        {
            // The first 10 hex characters of a new GUID form a short id.
            Id = Guid.NewGuid().ToString("N").Substring(0, 10);
            Title = "Новый диалог";
            Platform = "free";
            ModelId = "aura-ru-pro";
            UpdatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Turns = new List<ChatTurn>();
        }
    }

    public sealed class PromptTemplateItem
    {
        public string Name { get; set; }
        public string Platform { get; set; }
        public string ModelId { get; set; }
        public string PromptText { get; set; }
        public bool IsCustom { get; set; }

        public PromptTemplateItem() { }
    }

    public static class LocalStudioStore
    {
        /// <summary>
        /// Raises the serializer's input limit to 16,777,216 characters so large chat histories
        /// still deserialize.
        /// </summary>
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 16777216 };

        /// <summary>
        /// Built on each access from StudioMeta.DataRoot, so a change to that root takes effect on
        /// the next read or write.
        /// </summary>
        private static string ChatsPath { get { return Path.Combine(StudioMeta.DataRoot, "chats_v2.json"); } }
        private static string PromptsPath { get { return Path.Combine(StudioMeta.DataRoot, "saved_prompts.json"); } }

        /// <summary>
        /// Returns a new list on each call, so callers may modify it without affecting later calls.
        /// </summary>
        public static List<PromptTemplateItem> GetBuiltInNicheTemplates()
        {
            var list = new List<PromptTemplateItem>();
            list.Add(new PromptTemplateItem
            {
                Name = "📦 Карточка WB / Ozon (продающая)",
                Platform = "wb_ozon",
                ModelId = "aura-ru-pro",
                PromptText = "Товар: [название]. Цена: [цена ₽]. Ключевые характеристики: [3-4 цифры]. ЦА: [кто покупает]. Напиши SEO-заголовок, 5 буллитов выгод и блок ответов на частые вопросы без воды и выдуманных акций."
            });
            list.Add(new PromptTemplateItem
            {
                Name = "💅 Бьюти-студия (свободное окно ВК)",
                Platform = "vk",
                ModelId = "aura-vikhr",
                PromptText = "Услуга: комбинированный маникюр + укрепление гелем. Цена: 2 100 ₽. Длительность: 1 ч 45 мин. Окно: завтра в 15:00. Преимущество: стерилизация в сухожаре ГП-10. Напиши живой пост с 3 хэштегами."
            });
            list.Add(new PromptTemplateItem
            {
                Name = "🔧 Автосервис / Telegram Ads оффер",
                Platform = "telegram",
                ModelId = "aura-tpro",
                PromptText = "Автосервис в Москве: компьютерная диагностика 1 500 ₽, ТО за 2 часа, гарантия 1 год по заказ-наряду, всё показываем на сканере при клиенте. Напиши короткий пост для Telegram Ads с сильным CTA."
            });
            list.Add(new PromptTemplateItem
            {
                Name = "⭐ Ответ на негативный отзыв (1★)",
                Platform = "objection",
                ModelId = "aura-tpro",
                PromptText = "Отзыв клиента 1★: «Доставка задержалась на день, коробка помята, настроение испорчено». Товар внутри исправен. Напиши вежливый, спокойный и убедительный ответ от лица бренда, который вызывает доверие у новых покупателей."
            });
            list.Add(new PromptTemplateItem
            {
                Name = "🎬 Сценарий Reels / Shorts (30 сек)",
                Platform = "shorts",
                ModelId = "aura-ru-14b",
                PromptText = "Тема: «3 ошибки в карточке WB, из-за которых реклама сливается в ноль». Сделай раскадровку на 30 секунд: хук в первые 2 сек, 3 конкретных кадра с текстом на экране и призыв к комментарию."
            });
            list.Add(new PromptTemplateItem
            {
                Name = "🧠 Глубокий разбор / Юнит-экономика (Think)",
                Platform = "free",
                ModelId = "aura-think",
                PromptText = "Разбери юнит-экономику товара: цена продажи 2 400 ₽, себестоимость 750 ₽, комиссия площадки 23%, логистика 140 ₽, налог 7%. Посчитай чистую маржу и предельный ДРР."
            });
            return list;
        }

        public static List<SavedChatSession> LoadChats()
        {
            try
            {
                if (File.Exists(ChatsPath))
                {
                    string raw = File.ReadAllText(ChatsPath, System.Text.Encoding.UTF8);
                    var items = _json.Deserialize<List<SavedChatSession>>(raw);
                    // Sorts by UpdatedUnix descending and keeps 25, so older chats in the file are
                    // dropped from the result.
                    if (items != null) return items.OrderByDescending(c => c.UpdatedUnix).Take(25).ToList();
                }
            }
            catch { }
            return new List<SavedChatSession>();
        }

        public static void SaveChats(List<SavedChatSession> chats)
        {
            try
            {
                // A null list saves an empty array; only the 25 newest chats are written, and the
                // rest are lost.
                var trimmed = (chats ?? new List<SavedChatSession>()).OrderByDescending(c => c.UpdatedUnix).Take(25).ToList();
                File.WriteAllText(ChatsPath, _json.Serialize(trimmed), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty list when the file is missing, unreadable or holds null.
        /// </summary>
        public static List<PromptTemplateItem> LoadCustomPrompts()
        {
            try
            {
                if (File.Exists(PromptsPath))
                {
                    string raw = File.ReadAllText(PromptsPath, System.Text.Encoding.UTF8);
                    var items = _json.Deserialize<List<PromptTemplateItem>>(raw);
                    if (items != null) return items;
                }
            }
            catch { }
            return new List<PromptTemplateItem>();
        }

        public static void SaveCustomPrompt(PromptTemplateItem item)
        {
            try
            {
                var customs = LoadCustomPrompts();
                // An existing file that loads as empty may be unreadable; it is kept aside as .bak
                // before being overwritten, so its prompts are not erased.
                if (customs.Count == 0 && File.Exists(PromptsPath)) File.Copy(PromptsPath, PromptsPath + ".bak", true);
                item.IsCustom = true;
                // A prompt with the same name, ignoring case, is replaced rather than duplicated.
                customs.RemoveAll(x => string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                // New or updated prompts go to the front, so the cap below drops the oldest.
                customs.Insert(0, item);
                // Keeps at most 20 prompts; e.g. adding a 21st removes the last one in the list.
                if (customs.Count > 20) customs = customs.Take(20).ToList();
                File.WriteAllText(PromptsPath, _json.Serialize(customs), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns full paths of PNG files, newest first by last write time, capped at maxCount; a
        /// missing folder or any error gives an empty list.
        /// </summary>
        public static List<string> ListGalleryImages(int maxCount)
        {
            try
            {
                if (!Directory.Exists(StudioMeta.OutputImagesDir)) return new List<string>();
                return Directory.GetFiles(StudioMeta.OutputImagesDir, "*.png")
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                    .Take(maxCount)
                    .ToList();
            }
            catch { return new List<string>(); }
        }
    }
}
