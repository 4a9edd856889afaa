/*
 * Builds the manager's single window and drives it. The constructor creates the device identity,
 * the activation service and the update service; if one cannot be created it stays null and its
 * buttons stay disabled. It then lays out the sections and wires each button to RunAsync, which
 * disables the button, clears the section's message and shows any exception there. When the window
 * is first shown, LoadAsync reads the desktop settings, synchronizes and refreshes the license,
 * and may check for updates. _availableUpdate from the last check is what Install uses, and
 * _settings from load or save is the base each save edits.
 */
using System.Diagnostics;

namespace EvbeFen.BilingualManager;

/// <summary>
/// The manager's one window: device code, license, updates and the desktop application's settings.
/// Every failure is shown as its message beside the part it belongs to.
/// </summary>
internal sealed class MainForm : Form
{
    internal const string Title = "双语管理器";

    /// <summary>
    /// Null when creating the device identity or the activation service threw; the license buttons
    /// are then disabled, and the handlers below dereference it with ! on that basis.
    /// </summary>
    private readonly ActivationService? _activation;
    /// <summary>
    /// Null when UpdateService refused the configuration with InvalidOperationException; the update
    /// buttons then stay disabled.
    /// </summary>
    private readonly UpdateService? _updates;
    private readonly DesktopSettingsStore _settingsStore = new();
    /// <summary>
    /// Manifest from the most recent check; the install button is enabled only by a check that
    /// found an update.
    /// </summary>
    private UpdateManifest? _availableUpdate;
    /// <summary>
    /// Snapshot from the last load or save. Saving copies it with only the checkbox and
    /// update-policy fields replaced, so values the form does not edit are written back unchanged.
    /// </summary>
    private DesktopSettingsSnapshot? _settings;

    private readonly TextBox _deviceCode = new() { ReadOnly = true, Multiline = true, Width = 680, Height = 40 };
    private readonly Label _licenseStatus = CreateLabel();
    private readonly Label _licenseMessage = CreateLabel();
    private readonly TextBox _activationCode = new() { Width = 420, PlaceholderText = "NBY1-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX" };
    private readonly Button _activate = CreateButton("激活", ButtonTone.Commerce);
    private readonly Button _startTrial = CreateButton("开始试用", ButtonTone.Secondary);
    private readonly Button _removeLicense = CreateButton("移除本机授权", ButtonTone.Danger);
    private readonly Label _updateStatus = CreateLabel();
    private readonly Button _checkUpdates = CreateButton("检查更新", ButtonTone.Secondary);
    private readonly Button _installUpdate = CreateButton("下载并安装", ButtonTone.Primary);
    private readonly ProgressBar _progress = new() { Width = 420 };
    private readonly CheckBox _confirmOnClose = CreateCheckBox("关闭时确认停止引擎");
    private readonly CheckBox _showSystemMonitor = CreateCheckBox("显示系统监视器");
    private readonly CheckBox _showReleaseNotes = CreateCheckBox("启动时显示更新说明");
    private readonly CheckBox _engineLogFile = CreateCheckBox("启用引擎日志文件");
    private readonly CheckBox _appLogFile = CreateCheckBox("启用应用日志文件");
    private readonly ComboBox _updateBehavior = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly Label _settingsInfo = CreateLabel();
    private readonly Label _settingsMessage = CreateLabel();
    private readonly Button _saveSettings = CreateButton("保存桌面设置", ButtonTone.Primary);

    internal MainForm(ProductConfiguration product)
    {
        Text = $"{Title} {product.Version}";
        ClientSize = new Size(760, 760);
        StartPosition = FormStartPosition.CenterScreen;

        try
        {
            DeviceIdentity identity = DeviceIdentity.Create(product.ProductId);
            _deviceCode.Text = identity.DeviceCode;
            _activation = new ActivationService(product, identity);
        }
        catch (Exception exception)
        {
            // Any failure shows its message in the device code box in place of a code.
            _deviceCode.Text = exception.Message;
        }

        try
        {
            _updates = new UpdateService(product);
        }
        catch (InvalidOperationException exception)
        {
            _updateStatus.Text = exception.Message;
        }

        _activate.Enabled = _startTrial.Enabled = _removeLicense.Enabled = _activation is not null;
        _checkUpdates.Enabled = _updates is not null;
        // Install waits for a check that finds an update, and save waits for a successful settings
        // load, since each needs a field filled by that step.
        _installUpdate.Enabled = _saveSettings.Enabled = false;
        _updateBehavior.Items.AddRange([
            DesktopSettingsStore.AutoUpdate,
            DesktopSettingsStore.PromptForUpdate,
            DesktopSettingsStore.SilenceUpdates]);

        FlowLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12),
        };
        root.Controls.AddRange([
            Section("设备码", _deviceCode),
            Section("授权", _licenseStatus, _licenseMessage, Row(_activationCode, _activate), Row(_startTrial, _removeLicense)),
            Section("更新", CreateLabel("当前版本：" + product.Version), _updateStatus, Row(_checkUpdates, _installUpdate), _progress),
            Section("桌面设置", _confirmOnClose, _showSystemMonitor, _showReleaseNotes, _engineLogFile, _appLogFile,
                Row(CreateLabel("启动更新策略："), _updateBehavior), _settingsInfo, Row(_saveSettings, _settingsMessage)),
        ]);
        Controls.Add(root);

        // These async lambdas are event handlers whose tasks nobody awaits; RunAsync catches every
        // exception, so none escapes onto the UI thread.
        _activate.Click += async (_, _) => await RunAsync(_activate, _licenseMessage, async () =>
            ShowLicense(await _activation!.ActivateAsync(_activationCode.Text)));
        _startTrial.Click += async (_, _) => await RunAsync(_startTrial, _licenseMessage, async () =>
            ShowLicense(await _activation!.StartTrialAsync()));
        _removeLicense.Click += async (_, _) =>
        {
            // Asked before RunAsync, so answering No leaves the current message and button state
            // untouched.
            if (MessageBox.Show(this, "确定要移除本机保存的授权吗？", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            await RunAsync(_removeLicense, _licenseMessage, () =>
            {
                _activation!.RemoveLocalLicense();
                // Re-reads the store after deletion, which now reports Missing.
                ShowLicense(_activation.GetStatus());
                return Task.CompletedTask;
            });
        };
        _checkUpdates.Click += async (_, _) => await CheckForUpdatesAsync();
        _installUpdate.Click += async (_, _) => await RunAsync(_installUpdate, _updateStatus, InstallUpdateAsync);
        _saveSettings.Click += async (_, _) => await RunAsync(_saveSettings, _settingsMessage, () =>
        {
            DesktopSettingsSnapshot edited = _settings! with
            {
                ConfirmOnClose = _confirmOnClose.Checked,
                ShowSystemMonitor = _showSystemMonitor.Checked,
                UpdateBehavior = (string)_updateBehavior.SelectedItem!,
                ShowReleaseNotes = _showReleaseNotes.Checked,
                EngineLogFileEnabled = _engineLogFile.Checked,
                AppLogFileEnabled = _appLogFile.Checked,
            };
            // The returned boolean chooses between the saved message and the nothing-to-save
            // message.
            _settingsMessage.Text = _settingsStore.SaveSafeSettings(edited) ? "桌面设置已保存。" : "设置没有变化，无需保存。";
            // The edited snapshot becomes the base for the next save.
            _settings = edited;
            return Task.CompletedTask;
        });
        // Loading starts once the window is visible, so its awaits do not delay the window
        // appearing.
        Shown += async (_, _) => await LoadAsync();
        FormClosed += (_, _) => _updates?.Dispose();
    }

    private async Task LoadAsync()
    {
        // Settings load first and synchronously; a failure there shows in the settings section and
        // does not stop the license or update steps.
        LoadDesktopSettings();
        if (_activation is not null)
        {
            // No button is passed, so nothing is disabled while this runs.
            await RunAsync(null, _licenseMessage, async () =>
            {
                // The bootstrap result is shown at once and then replaced by the refresh result;
                // if synchronizing throws, the refresh is skipped and the error shows under the
                // license section.
                ShowLicense(_activation.SynchronizeRuntimeBootstrap());
                ShowLicense(await _activation.RefreshIfNeededAsync());
            });
        }
        // Automatic checks happen only when the update service exists and reports that one is due.
        if (_updates is not null && _updates.ShouldCheckAutomatically())
        {
            await CheckForUpdatesAsync();
        }
    }

    private void LoadDesktopSettings()
    {
        try
        {
            DesktopSettingsSnapshot settings = _settingsStore.Load();
            _confirmOnClose.Checked = settings.ConfirmOnClose;
            _showSystemMonitor.Checked = settings.ShowSystemMonitor;
            _showReleaseNotes.Checked = settings.ShowReleaseNotes;
            _engineLogFile.Checked = settings.EngineLogFileEnabled;
            _appLogFile.Checked = settings.AppLogFileEnabled;
            _updateBehavior.SelectedItem = settings.UpdateBehavior;
            // Describe turns a null library flag into 未报告 rather than a yes or a no.
            _settingsInfo.Text = $"工作区目录：{settings.WorkspaceDirectory ?? "未报告"}\n"
                + $"高级库：{Describe(settings.AdvancedLibraryEnabled)}\n"
                + $"云端库：{Describe(settings.CloudLibraryEnabled)}\n"
                + "桌面程序：" + (settings.ApplicationRunning ? "正在运行" : "未运行");
            _settings = settings;
            _saveSettings.Enabled = true;
        }
        catch (Exception exception)
        {
            _settingsMessage.Text = exception.Message;
        }
    }

    /// <summary>
    /// Shared by the button and the automatic check, so the check button is disabled during either.
    /// The status text follows whether a manifest came back, while the install button follows
    /// HasUpdate.
    /// </summary>
    private Task CheckForUpdatesAsync() => RunAsync(_checkUpdates, _updateStatus, async () =>
    {
        UpdateCheckResult result = await _updates!.CheckAsync();
        _availableUpdate = result.Manifest;
        _installUpdate.Enabled = result.HasUpdate;
        _updateStatus.Text = result.Manifest is { } manifest
            ? $"发现新版本 {manifest.Version}（当前 {result.CurrentVersion}）。\n{manifest.ReleaseNotesZh}"
            : $"已是最新版本（{result.CurrentVersion}）。";
    });

    /// <summary>
    /// Stages the verified download, puts it in place of this executable and restarts into it.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        // The Progress is created on the UI thread, so its callbacks run there and may set the bar
        // directly.
        StagedUpdate staged = await _updates!.DownloadAndStageAsync(
            _availableUpdate!, new Progress<int>(value => _progress.Value = value));
        string executable = Environment.ProcessPath!;
        // If replacing the file throws, the restart below never happens and RunAsync shows the
        // error under the update section.
        await SelfUpdateInstaller.ApplyAsync(staged, executable);
        // Starts the replaced file from the same path, then closes this instance.
        Process.Start(executable);
        Application.Exit();
    }

    private void ShowLicense(LicenseValidationResult result)
    {
        string state = result.State switch
        {
            LicenseState.Active => "已激活",
            LicenseState.RequiresOnlineCheck => "需要联网续租",
            LicenseState.Expired => "已过期",
            LicenseState.Invalid => "无效",
            _ => "未激活",
        };
        string text = $"授权状态：{state}。{result.Message}";
        // Results without a payload, such as the ones Verify gives for Missing and Invalid, show
        // no dates; a null ExpiresAt is shown as 长期有效.
        if (result.Payload is { } payload)
        {
            text += $"\n租约有效至：{payload.LeaseUntil.ToLocalTime():yyyy-MM-dd HH:mm}"
                + "\n授权到期：" + (payload.ExpiresAt is { } expiry ? expiry.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "长期有效");
        }
        _licenseStatus.Text = text;
    }

    /// <summary>
    /// Disables the button while the call runs and shows any failure as its message.
    /// </summary>
    private static async Task RunAsync(Button? button, Label output, Func<Task> action)
    {
        if (button is not null)
        {
            button.Enabled = false;
        }
        // Cleared first so a message from an earlier attempt does not linger after a success.
        output.Text = "";
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            output.Text = exception.Message;
        }
        finally
        {
            // Re-enabled even after a failure, so the user can retry.
            if (button is not null)
            {
                button.Enabled = true;
            }
        }
    }

    private static string Describe(bool? value) => value switch
    {
        true => "已启用",
        false => "未启用",
        null => "未报告",
    };

    private static Button CreateButton(string text, ButtonTone tone)
    {
        (Color back, Color fore) = tone switch
        {
            ButtonTone.Primary => (Color.FromArgb(37, 99, 235), Color.White),
            ButtonTone.Commerce => (Color.FromArgb(22, 163, 74), Color.White),
            ButtonTone.Danger => (Color.FromArgb(220, 38, 38), Color.White),
            _ => (Color.FromArgb(229, 231, 235), Color.FromArgb(17, 24, 39)),
        };
        Button button = new()
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = fore,
            Padding = new Padding(8, 2, 8, 2),
        };
        button.FlatAppearance.BorderColor = back;
        // The tone colour is captured by the closure and restored on re-enable; while disabled the
        // button turns grey.
        button.EnabledChanged += (_, _) => button.BackColor = button.Enabled ? back : SystemColors.ControlLight;
        return button;
    }

    /// <summary>
    /// A zero maximum height with a 680 pixel maximum width lets long text wrap onto as many lines
    /// as it needs.
    /// </summary>
    private static Label CreateLabel(string text = "") => new() { Text = text, AutoSize = true, MaximumSize = new Size(680, 0) };

    private static CheckBox CreateCheckBox(string text) => new() { Text = text, AutoSize = true };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        FlowLayoutPanel row = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }

    private static GroupBox Section(string title, params Control[] controls)
    {
        // A Section is a Row turned vertical and placed below the group box caption.
        FlowLayoutPanel content = Row(controls);
        content.FlowDirection = FlowDirection.TopDown;
        content.Location = new Point(8, 20);
        GroupBox box = new() { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(700, 0), Padding = new Padding(8) };
        box.Controls.Add(content);
        return box;
    }
}
