/*
 * Reads the official desktop application's settings.json, gtn-workspace.json and onboarding.json
 * from one user-data folder into a snapshot, and writes six of those settings back into
 * settings.json. Missing files and missing or wrongly typed keys fall back to defaults, but a file
 * that is not a JSON object stops both loading and saving with an InvalidDataException. Saving is
 * refused while the injected running check reports the application as running. A save re-reads the
 * file, overwrites only the six owned keys, keeps every other key, skips writing when nothing
 * changed, and replaces the file through a temporary file.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvbeFen.BilingualManager;

/// <summary>Settings that the official desktop application also owns and consumes.</summary>
/// <param name="ConfirmOnClose">Require confirmation before stopping the Engine on close.</param>
/// <param name="ShowSystemMonitor">Show the official desktop system monitor.</param>
/// <param name="UpdateBehavior">Official startup update behavior: auto-update, prompt, or silence.</param>
/// <param name="ShowReleaseNotes">Show the official startup release notes offer.</param>
/// <param name="EngineLogFileEnabled">Current official Engine rotating log setting.</param>
/// <param name="AppLogFileEnabled">Current official App rotating log setting.</param>
/// <param name="WorkspaceDirectory">Official workspace directory.</param>
/// <param name="AdvancedLibraryEnabled">Official advanced library setting, if reported by the official application.</param>
/// <param name="CloudLibraryEnabled">Official cloud library setting, if reported by the official application.</param>
/// <param name="ApplicationRunning">Whether any official Engine or GUI process is running.</param>
internal sealed record DesktopSettingsSnapshot(
    bool ConfirmOnClose,
    bool ShowSystemMonitor,
    string UpdateBehavior,
    bool ShowReleaseNotes,
    bool EngineLogFileEnabled,
    bool AppLogFileEnabled,
    string? WorkspaceDirectory,
    bool? AdvancedLibraryEnabled,
    bool? CloudLibraryEnabled,
    bool ApplicationRunning);

/// <summary>Loads and safely commits the official desktop settings files.</summary>
internal sealed class DesktopSettingsStore
{
    internal const string AutoUpdate = "auto-update";
    internal const string PromptForUpdate = "prompt";
    internal const string SilenceUpdates = "silence";

    /// <summary>
    /// Ordinal comparison makes case significant: "Prompt" is not accepted, so Load turns it into
    /// prompt and SaveSafeSettings rejects it.
    /// </summary>
    private static readonly HashSet<string> AllowedUpdateBehaviors = new(StringComparer.Ordinal)
    {
        AutoUpdate,
        PromptForUpdate,
        SilenceUpdates,
    };

    private readonly string _settingsPath;
    private readonly string _workspacePath;
    private readonly string _onboardingPath;
    /// <summary>
    /// Called on every Load and before every save, never cached, so the answer reflects the moment
    /// of the call.
    /// </summary>
    private readonly Func<bool> _isApplicationRunning;

    /// <summary>
    /// Uses the per-user roaming ApplicationData folder and the real process check.
    /// </summary>
    internal DesktopSettingsStore()
        : this(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Griptape Nodes"),
            IsGriptapeNodesRunning)
    {
    }

    /// <summary>
    /// Lets callers point at another folder and supply their own running check; the three file
    /// names inside the folder are fixed.
    /// </summary>
    internal DesktopSettingsStore(string userDataRoot, Func<bool> isApplicationRunning)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userDataRoot);
        ArgumentNullException.ThrowIfNull(isApplicationRunning);

        _settingsPath = Path.Combine(userDataRoot, "settings.json");
        _workspacePath = Path.Combine(userDataRoot, "gtn-workspace.json");
        _onboardingPath = Path.Combine(userDataRoot, "onboarding.json");
        _isApplicationRunning = isApplicationRunning;
    }

    internal DesktopSettingsSnapshot Load()
    {
        // A missing file yields an empty object, so every field below takes its default; a
        // malformed file throws and no snapshot is produced.
        var settings = ReadObject(_settingsPath);
        var workspace = ReadObject(_workspacePath);
        var onboarding = ReadObject(_onboardingPath);

        // An unknown, blank or non-string value, for example "never", becomes prompt.
        var update = ReadString(settings, "updateBehavior", PromptForUpdate);
        if (!AllowedUpdateBehaviors.Contains(update))
        {
            update = PromptForUpdate;
        }

        // Optional fields stay null when the key is absent or not of the expected type, so callers
        // can tell "not reported" from false.
        return new DesktopSettingsSnapshot(
            ReadBoolean(settings, "confirmOnClose", true),
            ReadBoolean(settings, "showSystemMonitor", false),
            update,
            ReadBoolean(settings, "showReleaseNotes", true),
            ReadBoolean(settings, "engineLogFileEnabled", true),
            ReadBoolean(settings, "appLogFileEnabled", true),
            ReadOptionalString(workspace, "workspaceDirectory"),
            ReadOptionalBoolean(onboarding, "advancedLibraryEnabled"),
            ReadOptionalBoolean(onboarding, "cloudLibraryEnabled"),
            _isApplicationRunning());
    }

    /// <summary>
    /// Returns true only when settings.json was actually rewritten. WorkspaceDirectory, the library
    /// flags and ApplicationRunning in the snapshot are ignored here.
    /// </summary>
    internal bool SaveSafeSettings(DesktopSettingsSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Checked before anything is read, so the file is never touched while the application
        // could also be writing it.
        if (_isApplicationRunning())
        {
            throw new InvalidOperationException(
                "请先完全退出 Griptape Nodes，再保存桌面设置。这样可避免官方程序同时写入配置造成覆盖或损坏。");
        }
        if (!AllowedUpdateBehaviors.Contains(value.UpdateBehavior))
        {
            throw new InvalidOperationException("更新策略无效，未写入任何设置。");
        }

        // Reading the current file again, instead of rebuilding it from the snapshot, keeps keys
        // this class does not own.
        var settings = ReadObject(_settingsPath);
        var original = settings.ToJsonString();
        settings["confirmOnClose"] = value.ConfirmOnClose;
        settings["showSystemMonitor"] = value.ShowSystemMonitor;
        settings["updateBehavior"] = value.UpdateBehavior;
        settings["showReleaseNotes"] = value.ShowReleaseNotes;
        settings["engineLogFileEnabled"] = value.EngineLogFileEnabled;
        settings["appLogFileEnabled"] = value.AppLogFileEnabled;

        // If all six keys already hold these values, nothing is written and false is returned; a
        // key that was absent is added even when its value equals the Load default, which changes
        // the text and causes a write.
        if (settings.ToJsonString() == original)
        {
            return false;
        }

        WriteObjectAtomically(_settingsPath, settings);
        return true;
    }

    /// <summary>
    /// Only JSON parse errors and a non-object root become InvalidDataException; file I/O errors
    /// pass through unchanged.
    /// </summary>
    private static JsonObject ReadObject(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                ?? throw new InvalidDataException("配置根节点不是 JSON 对象。");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "Griptape Nodes 配置文件格式异常；为保护现有设置，本程序没有改写文件。",
                exception);
        }
    }

    /// <summary>
    /// Only a JSON true or false counts; a string "true" or the number 1 yields the fallback.
    /// </summary>
    private static bool ReadBoolean(JsonObject source, string name, bool fallback) =>
        source[name] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : fallback;

    private static bool? ReadOptionalBoolean(JsonObject source, string name) =>
        source[name] is JsonValue value && value.TryGetValue<bool>(out var result)
            ? result
            : null;

    private static string ReadString(JsonObject source, string name, string fallback) =>
        ReadOptionalString(source, name) ?? fallback;

    /// <summary>
    /// Whitespace-only strings are treated like a missing key.
    /// </summary>
    private static string? ReadOptionalString(JsonObject source, string name) =>
        source[name] is JsonValue value && value.TryGetValue<string>(out var result) && !string.IsNullOrWhiteSpace(result)
            ? result
            : null;

    /// <summary>
    /// Writing to a uniquely named temporary file in the same folder and then moving it over the
    /// target means readers see either the old or the complete new file, never a partial one.
    /// </summary>
    private static void WriteObjectAtomically(string path, JsonObject value)
    {
        var directory = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("无法确定官方配置目录。");
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");

        try
        {
            var content = JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions
            {
                WriteIndented = true,
            });
            // CreateNew fails instead of reusing a temporary file that already exists.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(content);
                // Data is flushed to disk before the move so the replaced file does not point at
                // unwritten content.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when serialising, writing or the move failed; after a
            // successful move it no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static bool IsGriptapeNodesRunning()
    {
        try
        {
            return Process.GetProcessesByName("griptape-nodes-desktop").Length > 0;
        }
        catch
        {
            // Any failure while listing processes counts as running, so a save is refused rather
            // than risking a concurrent write.
            return true;
        }
    }
}
