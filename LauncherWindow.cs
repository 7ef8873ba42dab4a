/*
 * Runs the launcher's main window: starting the game, importing a personal access file, choosing
 * the update server, and a background check-download-prepare-install cycle for updates. Settings
 * come from ProfileStore and are replaced as whole records whenever a control changes them.
 * Several busy flags (checking, preparing, startingOrRunning, applying, closing) decide which
 * actions may start, and RefreshButtons mirrors them onto the controls. GameUpdateGate hands out
 * leases so the game and an install cannot hold the gate together. Each status change is also
 * written to update-status.json in the data directory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;

namespace ZalreMex.Launcher;

internal sealed class LauncherWindow : Form
{
    private readonly LauncherConfig config;
    private readonly ProfileStore profiles;
    private readonly GameProcess game;
    /// <summary>
    /// Shared by Play and ApplyUpdate through TryEnterGame, and by CheckUpdates through
    /// RunWhenIdle; a null lease means the gate is already held and the caller gives up.
    /// </summary>
    private readonly GameUpdateGate workGate = new();
    private readonly Label status = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private readonly Label access = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Height = 12 };
    private readonly Button play = new() { Text = "Играть", Dock = DockStyle.Fill };
    private readonly Button import = new() { Text = "Личный доступ...", Dock = DockStyle.Fill };
    private readonly Button check = new() { Text = "Проверить обновления", Dock = DockStyle.Fill };
    private readonly Button updateServer = new() { Text = "Сервер обновлений...", Dock = DockStyle.Fill };
    private readonly Button apply = new() { Text = "Обновить", Dock = DockStyle.Fill, Enabled = false };
    private readonly CheckBox compatibility = new() { Text = "Совместимый режим графики", AutoSize = true };
    /// <summary>
    /// 15 × 60 × 1000 = 900000 ms, so a new update check runs every 15 minutes after the first one
    /// on Shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 15 * 60 * 1000 };
    /// <summary>
    /// Cancelled in OnClosing; its token is passed to every download and verification call, so
    /// in-flight update work aborts when the window really closes.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    private SignedUpdateSource? source;
    private TrustedUpdateManager? manager;
    private UpdateInfo? ready;
    private UserSettings settings;
    private bool checking;
    private bool preparing;
    private bool installWhenReady;
    private bool startingOrRunning;
    private bool applying;
    private bool closing;
    /// <summary>
    /// Names the current phase of the update cycle. ReportProgress drops any callback whose stage
    /// differs from this value, so late download percentages cannot overwrite the preparing
    /// display.
    /// </summary>
    private string updateStage = "idle";
    private readonly bool preview;
    /// <summary>
    /// A preview window is placed off-screen at (-4000, -4000), fully transparent and kept off the
    /// taskbar, so it can render for CapturePreview without taking focus.
    /// </summary>
    protected override bool ShowWithoutActivation => preview || base.ShowWithoutActivation;

    public LauncherWindow(LauncherConfig config, bool preview = false)
    {
        this.preview = preview;
        this.config = config;
        profiles = new ProfileStore(config.DataDirectory);
        game = new GameProcess(AppContext.BaseDirectory, config.DataDirectory);
        // Settings load before any control is built, because the compatibility box, the access
        // label and the update URL are all read from them.
        settings = profiles.Load();
        Text = "ZALREMEX · 12+";
        ClientSize = new System.Drawing.Size(700, 452);
        MinimumSize = new System.Drawing.Size(700, 485);
        StartPosition = FormStartPosition.CenterScreen;
        if (preview)
        {
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(-4000, -4000);
            ShowInTaskbar = false;
            Opacity = 0;
        }
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new System.Drawing.Font("Segoe UI", 10);
        BackColor = System.Drawing.Color.FromArgb(245, 246, 248);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 8 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        foreach (var height in new[] { 70, 46, 38, 60, 22, 50, 42, 70 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        var title = new Label { Text = "ZALREMEX", Font = new System.Drawing.Font("Segoe UI", 24, System.Drawing.FontStyle.Bold), Dock = DockStyle.Fill };
        // Keeps only the part before '+', so "1.2.0+abc123" shows as "1.2.0"; if the attribute is
        // missing, version is null and the subtitle ends with nothing after BETA.
        string? version = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0];
        var subtitle = new Label { Text = $"12+  ·  BETA  {version}", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight, ForeColor = System.Drawing.Color.DimGray };
        layout.Controls.Add(title, 0, 0); layout.Controls.Add(subtitle, 1, 0);
        layout.Controls.Add(access, 0, 1); layout.Controls.Add(import, 1, 1);
        layout.Controls.Add(compatibility, 0, 2); layout.SetColumnSpan(compatibility, 2);
        layout.Controls.Add(status, 0, 3); layout.SetColumnSpan(status, 2);
        layout.Controls.Add(progress, 0, 4); layout.SetColumnSpan(progress, 2);
        layout.Controls.Add(play, 0, 5); layout.Controls.Add(apply, 1, 5);
        layout.Controls.Add(check, 0, 6); layout.Controls.Add(updateServer, 1, 6);
        var rating = new LinkLabel
        {
            Text = "12+ · Фантастические бои машин · Сетевая игра\nБесплатно до и после релиза · Лицензия и ответственность",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoSize = false,
            Font = new System.Drawing.Font("Segoe UI", 9),
            LinkColor = System.Drawing.Color.FromArgb(28, 86, 63),
            ActiveLinkColor = System.Drawing.Color.FromArgb(28, 86, 63)
        };
        rating.Links.Add(0, rating.Text.Length);
        rating.LinkClicked += delegate { ShowContentInformation(); };
        layout.Controls.Add(rating, 0, 7);
        layout.SetColumnSpan(rating, 2);
        play.BackColor = System.Drawing.Color.FromArgb(39, 116, 89);
        play.ForeColor = System.Drawing.Color.White;
        play.FlatStyle = FlatStyle.Flat;
        play.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        Controls.Add(layout);

        // Checked is set before CheckedChanged is attached, so loading the saved value does not
        // save it straight back.
        compatibility.Checked = settings.Compatibility;
        ShowAccess();
        import.Click += delegate { ImportAccess(); };
        play.Click += async delegate { await Play(); };
        check.Click += async delegate { await CheckUpdates(); };
        updateServer.Click += delegate { ConfigureUpdateServer(); };
        apply.Click += async delegate { await ApplyUpdate(); };
        compatibility.CheckedChanged += delegate
        {
            try
            {
                // The profile is saved only after the record is rebuilt; if Save throws, settings
                // already holds the new flag but the file does not, and the error is shown.
                settings = settings with { Compatibility = compatibility.Checked };
                profiles.Save(settings);
            }
            catch (Exception exception)
            {
                ShowError(exception);
            }
        };
        // The first update check waits until the form is shown. Preview windows never check or
        // start the timer.
        Shown += async delegate
        {
            if (!preview)
            {
                await CheckUpdates();
                timer.Start();
            }
        };
        timer.Tick += async delegate { await CheckUpdates(); };
        FormClosing += OnClosing;
    }

    private void ShowAccess() => access.Text = string.IsNullOrEmpty(settings.Profile) ? "Личный доступ не добавлен" : "Личный доступ сохранён";

    private void ShowContentInformation()
    {
        using var dialog = new Form { Text = "Возрастная информация и лицензия", StartPosition = FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(720, 560), MinimumSize = new System.Drawing.Size(540, 420), Font = Font };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        foreach (var (title, file) in new[] { ("12+ · Содержание", "AGE-RATING.txt"), ("Лицензия", "LICENSE.txt") })
        {
            var page = new TabPage(title);
            string? text;
            try
            {
                text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file));
            }
            catch
            {
                // Used when either file cannot be read for any reason, so both tabs still show
                // text.
                text = "12+ · Для игроков от 12 лет. Фантастические бои машин и сетевые матчи.\r\n" +
                       "ООО «JALRETIX», ИНН 0000000000.\r\n" +
                       "Лицензия: https://game.example/license-1.0.html";
            }

            // Line endings are first collapsed to "\n" and then expanded to "\r\n", so "a\nb\r\nc"
            // becomes "a\r\nb\r\nc"; a multiline TextBox only breaks lines on CRLF.
            page.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n") });
            tabs.TabPages.Add(page);
        }
        dialog.Controls.Add(tabs);
        dialog.ShowDialog(this);
    }

    private void ImportAccess()
    {
        using var dialog = new OpenFileDialog { Title = "Выберите личный доступ", Filter = "Доступ игрока (*.zip;*.json)|*.zip;*.json", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Import returns the new settings record; on failure the previous settings stay in place
        // and the label is not refreshed.
        try { settings = profiles.Import(dialog.FileName); ShowAccess(); }
        catch (Exception exception) { ShowError(exception); }
    }

    private void ConfigureUpdateServer()
    {
        // Changing the server is refused while any check, preparation, game run, install or close
        // is in progress, because the source and manager are discarded below.
        if (checking || applying || preparing || startingOrRunning || closing) return;
        using var dialog = new Form
        {
            Text = "Сервер обновлений", ClientSize = new System.Drawing.Size(530, 130), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font,
            ShowInTaskbar = false
        };
        // Shows the user's saved address if there is one, otherwise the configured default.
        var address = new TextBox { Left = 16, Top = 38, Width = 498, Text = string.IsNullOrEmpty(settings.UpdateUrl) ? config.UpdateUrl : settings.UpdateUrl };
        var save = new Button { Text = "Сохранить", Left = 290, Top = 83, Width = 108 };
        var cancel = new Button { Text = "Отмена", Left = 406, Top = 83, Width = 108, DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange([new Label { Text = "HTTPS-адрес", Left = 16, Top = 14, Width = 300 }, address, save, cancel]);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        save.Click += delegate
        {
            try
            {
                // Normalize throws for an address it rejects. The catch then shows the message
                // over this dialog, and because DialogResult is not set the dialog stays open for
                // another try.
                var next = settings with { UpdateUrl = UpdateEndpoint.Normalize(address.Text) };
                // The file is saved before the field is replaced, so a failed Save leaves the old
                // URL active. The source is disposed and the manager and ready update are cleared
                // so the next CheckUpdates builds them again for the new address.
                profiles.Save(next); settings = next; source?.Dispose(); source = null; manager = null; ready = null;
                installWhenReady = false; updateStage = "idle"; progress.Value = 0;
                SetStatus("Адрес сохранён.");
                RefreshButtons();
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception exception)
            {
                MessageBox.Show(dialog, exception.Message, "Сервер обновлений", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        dialog.ShowDialog(this);
    }

    private async Task Play()
    {
        if (startingOrRunning || applying) return;
        // Another lease holder (an install in progress) makes TryEnterGame return null, and the
        // click is ignored.
        using var gameLease = workGate.TryEnterGame();
        if (gameLease is null) return;
        startingOrRunning = true; RefreshButtons();
        try
        {
            // Run starts the game and returns a task for its exit code; the window is minimised
            // once the start has not thrown.
            var running = game.Run(settings);
            WindowState = FormWindowState.Minimized;
            if (await running != 0) SetStatus("Игра завершилась с ошибкой. Журнал сохранён в папке личных данных.");
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            // The lease is released here rather than at the end of the using scope, because
            // ApplyUpdate below needs its own lease from the same gate.
            gameLease.Dispose();
            startingOrRunning = false;
            // If a check is still running when the game exits, it installs at its own end once
            // ready is set; otherwise the flag is cleared.
            installWhenReady = checking;
            RefreshButtons();
        }
        if (ready is not null) await ApplyUpdate();
    }

    private async Task CheckUpdates()
    {
        if (checking || applying || closing) return;
        if (string.IsNullOrWhiteSpace(settings.UpdateUrl) && string.IsNullOrWhiteSpace(config.UpdateUrl))
        {
            SetStatus("Адрес сервера обновлений ещё не настроен. Игра доступна.");
            return;
        }

        checking = true;
        RefreshButtons();
        try
        {
            // Created only once and reused for each periodic check until ConfigureUpdateServer
            // clears them. The effective URL comes from merging the user settings into the config.
            source ??= new SignedUpdateSource(config.WithUserSettings(settings), downloads: Path.Combine(config.DataDirectory, "downloads"));
            manager ??= new TrustedUpdateManager(source);
            SetStatus("Проверка обновлений...");
            var update = await manager.CheckForUpdatesAsync();
            // Each await can finish after OnClosing set closing, so the method stops here without
            // touching the UI or status.
            if (closing) return;
            if (update is null)
            {
                ready = null;
                SetStatus("Установлена актуальная версия.");
                return;
            }
            var version = update.TargetFullRelease.Version.ToString();
            ready = null;
            updateStage = "downloading";
            SetStatus($"Доступна версия {version}. Загрузка...", "downloading", version);
            // The first download phase reports progress under the "downloading" stage while the
            // game may still be running.
            await manager.PrefetchAsync(update, percent => ReportProgress("downloading", version, percent), lifetime.Token);
            if (closing) return;
            updateStage = "downloaded";
            // RunWhenIdle gets the game's running state and the second download phase, run on the
            // pool thread. The third callback marks that an install should follow and reports the
            // download as done while preparation waits for the game. The fourth toggles preparing,
            // which locks Play, and resets the bar when preparation starts.
            await workGate.RunWhenIdle(
                () => game.IsRunning,
                () => Task.Run(() => manager.DownloadUpdatesAsync(update, percent => ReportProgress("preparing", version, percent), lifetime.Token)),
                delegate
                {
                    installWhenReady = true;
                    SetStatus($"Версия {version} скачана. Подготовка после закрытия игры.", "downloaded", version, 100);
                },
                value =>
                {
                    preparing = value;
                    if (value)
                    {
                        updateStage = "preparing";
                        progress.Value = 0;
                        SetStatus($"Подготовка версии {version}...", "preparing", version);
                    }
                    RefreshButtons();
                },
                lifetime.Token);
            if (closing) return;
            // Only after preparation completes is the update stored as ready; ApplyUpdate and the
            // Apply button depend on this field.
            ready = update;
            updateStage = "ready";
            SetStatus($"Версия {version} готова. Установка после закрытия игры.", "ready", version, 100);
        }
        catch (OperationCanceledException) when (closing) { }
        catch (InsufficientUpdateSpaceException exception)
        {
            ShowSpaceRequired(exception);
        }
        catch (Exception exception)
        {
            ready = null;
            updateStage = "error";
            SetStatus("Обновление не получено. Можно играть и повторить проверку позже.", "error");
            LogError(exception);
        }
        finally
        {
            checking = false;
            if (!closing) RefreshButtons();
        }
        // Runs after the finally, so checking is already false, which ApplyUpdate requires.
        if (!closing && installWhenReady && ready is not null)
            await ApplyUpdate();
    }

    private void ReportProgress(string stage, string version, int percent)
    {
        if (closing || IsDisposed) return;
        try
        {
            // Progress callbacks can arrive from a pool thread, so the UI update is posted to the
            // window's thread.
            BeginInvoke(() =>
            {
                if (closing || updateStage != stage) return;
                // Clamped because a ProgressBar throws for values outside 0..100; the status text
                // still shows the raw percent.
                progress.Value = Math.Clamp(percent, 0, 100);
                SetStatus($"{(stage == "preparing" ? "Подготовка" : "Загрузка")} {version}: {percent}%", stage, version, percent);
            });
        }
        catch (InvalidOperationException) when (closing || IsDisposed) { }
    }

    private async Task ApplyUpdate()
    {
        // Requires a prepared update, no running or starting game, a manager, and no install or
        // check already under way.
        if (!UpdateSafety.CanApply(ready is not null, game.IsRunning, startingOrRunning) || manager is null || applying || checking) return;
        using var applyLease = workGate.TryEnterGame();
        if (applyLease is null) return;
        applying = true; RefreshButtons();
        try
        {
            // TryApply checks again that the game is neither running nor starting and verifies the
            // prepared files before running the install delegate. A false result means nothing was
            // installed, so the flag is reset. On true, applying stays set and the buttons stay
            // locked.
            if (!await UpdateSafety.TryApply(() => game.IsRunning,
                () => startingOrRunning,
                () => manager.VerifyReady(ready, lifetime.Token),
                delegate
                {
                    SetStatus("Установка обновления...", "applying");
                    manager.ApplyUpdatesAndRestart(ready.TargetFullRelease);
                }))
            {
                applying = false; RefreshButtons();
            }
        }
        catch (InsufficientUpdateSpaceException exception)
        {
            applying = false;
            ShowSpaceRequired(exception);
            RefreshButtons();
        }
        catch (Exception exception)
        {
            // Any other failure clears ready, so the update must be checked and prepared again
            // before it can be installed.
            applying = false; ready = null; ShowError(exception); RefreshButtons();
        }
    }

    private void RefreshButtons()
    {
        // The rules mirror the method guards. Play is blocked while preparing so the game cannot
        // start in the middle of preparation. The server button is blocked in the same states
        // ConfigureUpdateServer refuses.
        play.Enabled = !startingOrRunning && !applying && !preparing;
        play.Text = startingOrRunning ? "Игра запущена" : preparing ? "Подготовка обновления" : "Играть";
        import.Enabled = !startingOrRunning && !applying;
        compatibility.Enabled = !startingOrRunning && !applying;
        check.Enabled = !checking && !applying;
        updateServer.Enabled = !checking && !applying && !preparing && !startingOrRunning;
        apply.Enabled = UpdateSafety.CanApply(ready is not null, game.IsRunning, startingOrRunning) && !applying && !checking;
    }

    private void SetStatus(string message, string state = "idle", string version = "", int percent = 0)
    {
        status.Text = message;
        try
        {
            // Writes a small JSON record such as
            // {"state":"downloading","version":"2.1.0","percent":40,"updatedAt":<unix seconds>}.
            // I/O and access errors are swallowed so a locked or read-only data folder never stops
            // the status update on screen.
            AtomicFile.Write(
                Path.Combine(config.DataDirectory, "update-status.json"),
                JsonSerializer.Serialize(new
                {
                    state,
                    version,
                    percent,
                    updatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                }));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void ShowError(Exception error)
    {
        LogError(error);
        MessageBox.Show(this, error.Message, "ZALREMEX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void ShowSpaceRequired(InsufficientUpdateSpaceException error)
    {
        // Clearing ready means the update cannot be installed until a new check downloads and
        // prepares it again.
        ready = null;
        updateStage = "space-required";
        // Bytes are divided by 1048576 to get MiB. The need rounds up and the free space rounds
        // down, so 157286401 required and 104857599 available show as 151 and 99.
        var message =
            $"Недостаточно места на {error.Volume}\n" +
            $"Нужно {Math.Ceiling(error.RequiredBytes / 1048576d):N0} МиБ, " +
            $"доступно {Math.Floor(error.AvailableBytes / 1048576d):N0} МиБ. " +
            "Освободите место и повторите проверку.";
        SetStatus(message, updateStage);
        LogError(error);
    }

    private void LogError(Exception error)
    {
        // Records a round-trip ("O") UTC timestamp, the exception type name and its message; write
        // failures are ignored like in SetStatus.
        try { AtomicFile.Write(Path.Combine(config.DataDirectory, "last-error.txt"), DateTimeOffset.UtcNow.ToString("O") + " " + error.GetType().Name + ": " + error.Message); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// e.Cancel must be set before the first await, because the close decision is read as soon as
    /// the handler returns at that await.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (startingOrRunning || game.IsRunning || applying || preparing)
        {
            e.Cancel = true;
            WindowState = FormWindowState.Minimized;
            return;
        }
        // A ready update turns a close into an install attempt instead; the window stays open if
        // that attempt does not go ahead.
        if (ready is not null) { e.Cancel = true; await ApplyUpdate(); return; }
        closing = true;
        timer.Stop();
        // Only reached when nothing is busy; from here on every closing check in the update
        // methods stops further UI and status work.
        lifetime.Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
            source?.Dispose();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }

    internal void CapturePreview(string path)
    {
        // Allowed only for a preview window in test mode; any other call throws before anything is
        // drawn.
        if (!preview || !config.TestMode) throw new InvalidOperationException("Preview is test-only.");
        var current = Assembly.GetExecutingAssembly().GetName().Version!;
        // Fakes a ready update one build ahead of the running assembly, so 1.4.2 is shown as
        // 1.4.3.
        var version = $"{current.Major}.{current.Minor}.{current.Build + 1}";
        SetStatus($"Версия {version} готова. Установка после закрытия игры.", "ready", version, 100);
        progress.Value = 100;
        apply.Enabled = true;
        using var image = new System.Drawing.Bitmap(Width, Height);
        DrawToBitmap(image, new System.Drawing.Rectangle(System.Drawing.Point.Empty, Size));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        // A sidecar JSON next to the PNG records the window and client sizes and the horizontal
        // DPI of the capture.
        AtomicFile.Write(path + ".json", JsonSerializer.Serialize(new
        {
            width = Width,
            height = Height,
            dpi = (int)CreateGraphics().DpiX,
            clientWidth = ClientSize.Width,
            clientHeight = ClientSize.Height,
            visible = true
        }));
        // ready was never set here, so OnClosing lets this preview window close without trying an
        // install.
        Close();
    }
}
