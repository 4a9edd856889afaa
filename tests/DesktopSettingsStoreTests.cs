using System.Text.Json.Nodes;

namespace EvbeFen.BilingualManager.Tests;

public class DesktopSettingsStoreTests : TempFolderTest
{
    private string SettingsPath => Path.Combine(Root, "settings.json");

    [Fact]
    public void LoadGivesDefaultsWhenFilesAreMissing()
    {
        Assert.Equal(
            new DesktopSettingsSnapshot(true, false, "prompt", true, true, true, null, null, null, false),
            new DesktopSettingsStore(Root, () => false).Load());
    }

    [Fact]
    public void LoadReadsTheValuesAndAnUnknownUpdateBehaviourAsPrompt()
    {
        File.WriteAllText(SettingsPath, """{"confirmOnClose":false,"showSystemMonitor":true,"updateBehavior":"silence","engineLogFileEnabled":"false"}""");
        File.WriteAllText(Path.Combine(Root, "gtn-workspace.json"), """{"workspaceDirectory":"D:\\work"}""");
        File.WriteAllText(Path.Combine(Root, "onboarding.json"), """{"advancedLibraryEnabled":true,"cloudLibraryEnabled":false}""");

        Assert.Equal(
            new DesktopSettingsSnapshot(false, true, "silence", true, true, true, "D:\\work", true, false, true),
            new DesktopSettingsStore(Root, () => true).Load());

        File.WriteAllText(SettingsPath, """{"updateBehavior":"always"}""");
        Assert.Equal("prompt", new DesktopSettingsStore(Root, () => false).Load().UpdateBehavior);
    }

    [Fact]
    public void SaveKeepsUnmanagedKeysAndLeavesAnUnchangedFileAlone()
    {
        File.WriteAllText(SettingsPath, """{"theme":"dark","showSystemMonitor":false}""");
        DesktopSettingsStore store = new(Root, () => false);

        Assert.True(store.SaveSafeSettings(store.Load() with { ShowSystemMonitor = true, UpdateBehavior = "auto-update" }));
        JsonNode saved = JsonNode.Parse(File.ReadAllText(SettingsPath))!;
        Assert.Equal("dark", (string?)saved["theme"]);
        Assert.True((bool?)saved["showSystemMonitor"]);
        Assert.Equal("auto-update", (string?)saved["updateBehavior"]);

        DateTime written = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(SettingsPath, written);
        Assert.False(store.SaveSafeSettings(store.Load()));
        Assert.Equal(written, File.GetLastWriteTimeUtc(SettingsPath));
    }

    [Fact]
    public void SaveIsRefusedWhileTheApplicationRunsOrWhenTheFileIsNotJson()
    {
        File.WriteAllText(SettingsPath, "{}");
        DesktopSettingsStore running = new(Root, () => true);
        Assert.Throws<InvalidOperationException>(() => running.SaveSafeSettings(running.Load() with { ConfirmOnClose = false }));
        Assert.Equal("{}", File.ReadAllText(SettingsPath));

        File.WriteAllText(SettingsPath, "not json");
        DesktopSettingsStore store = new(Root, () => false);
        Assert.Throws<InvalidDataException>(store.Load);
        Assert.Throws<InvalidDataException>(() => store.SaveSafeSettings(
            new DesktopSettingsSnapshot(false, false, "prompt", true, true, true, null, null, null, false)));
        Assert.Equal("not json", File.ReadAllText(SettingsPath));
    }
}
