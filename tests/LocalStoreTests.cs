/*
 * Exercises the local JSON store through its load and save calls: the custom prompt list, saved
 * chat sessions and studio configuration. Each test first deletes or overwrites its file under
 * StudioMeta.DataRoot so it starts from a known state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AuraGraphiteStudio;
using AuraGraphiteStudio.Core;
using Xunit;

public class LocalStoreTests
{
    [Fact]
    public void CustomPromptsNewestFirstReplacedByNameAndCappedAt20()
    {
        File.Delete(Path.Combine(StudioMeta.DataRoot, "saved_prompts.json"));
        for (int i = 0; i < 22; i++)
            LocalStudioStore.SaveCustomPrompt(new PromptTemplateItem { Name = "p" + i, PromptText = "text " + i });
        // 'P20' differs from the earlier 'p20' only in case. The single match below shows that
        // names match case-insensitively and that the new text replaces the old entry at the
        // front.
        LocalStudioStore.SaveCustomPrompt(new PromptTemplateItem { Name = "P20", PromptText = "new text" });

        List<PromptTemplateItem> list = LocalStudioStore.LoadCustomPrompts();
        // 22 saves plus the replacement leave 22 distinct names. The cap of 20 drops the two
        // oldest, p0 and p1, and p21 sits just behind the replaced entry.
        Assert.Equal(20, list.Count);
        Assert.Equal("new text", list[0].PromptText);
        Assert.True(list[0].IsCustom);
        Assert.Single(list, p => p.Name.ToLowerInvariant() == "p20");
        Assert.Equal("p21", list[1].Name);
        Assert.DoesNotContain(list, p => p.Name == "p0" || p.Name == "p1");
    }

    [Fact]
    public void ChatsLoadNewestFirstCappedAt25AndBrokenFileGivesEmpty()
    {
        var chats = new List<SavedChatSession>();
        for (int i = 0; i < 27; i++)
            chats.Add(new SavedChatSession { Title = "chat " + i, UpdatedUnix = 1000 + i, Turns = new List<ChatTurn> { new ChatTurn { Role = "user", Content = "q" + i } } });
        LocalStudioStore.SaveChats(chats);

        List<SavedChatSession> loaded = LocalStudioStore.LoadChats();
        // 27 sessions with UpdatedUnix 1000 to 1026 come back as 25, newest first. So chat 26
        // leads, chat 2 is last, and chat 0 and chat 1 are gone.
        Assert.Equal(25, loaded.Count);
        Assert.Equal("chat 26", loaded[0].Title);
        Assert.Equal("q26", loaded[0].Turns[0].Content);
        Assert.Equal("chat 2", loaded.Last().Title);

        File.WriteAllText(Path.Combine(StudioMeta.DataRoot, "chats_v2.json"), "{ broken");
        // A file that fails to parse yields an empty list rather than an exception.
        Assert.Empty(LocalStudioStore.LoadChats());
    }

    [Fact]
    public void ConfigRoundTripsAndMissingFileGivesDefaults()
    {
        File.Delete(Path.Combine(StudioMeta.DataRoot, "studio_config.json"));
        StudioConfig def = StudioConfig.Load();
        Assert.Equal(1, def.NightStartHour);
        Assert.Equal(8, def.NightEndHour);
        Assert.Equal(0, def.MaxGpuTempC);
        Assert.True(def.MinimizeToTray);
        Assert.True(def.SilentAutoUpdate);

        def.NightTurboEnabled = true;
        def.NightStartHour = 23;
        def.MaxGpuTempC = 75;
        def.LastImageModelId = "flux-schnell";
        // Save writes the same file that Load reads, so each changed field survives the round
        // trip. The file is removed afterwards so later loads see defaults again.
        def.Save();
        StudioConfig back = StudioConfig.Load();
        Assert.True(back.NightTurboEnabled);
        Assert.Equal(23, back.NightStartHour);
        Assert.Equal(75, back.MaxGpuTempC);
        Assert.Equal("flux-schnell", back.LastImageModelId);
        File.Delete(Path.Combine(StudioMeta.DataRoot, "studio_config.json"));
    }
}
