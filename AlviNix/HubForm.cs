using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace AlviNix;
internal sealed class HubForm : Form
{
    private static readonly Color Ink = Color.FromArgb(241, 245, 246);
    private static readonly Color Secondary = Color.FromArgb(159, 171, 184);
    private static readonly Color Canvas = Color.FromArgb(16, 18, 22);
    private static readonly Color PanelColor = Color.FromArgb(24, 27, 34);
    private static readonly Color Hover = Color.FromArgb(37, 43, 53);
    private static readonly Color Line = Color.FromArgb(46, 54, 65);
    private static readonly Color Accent = Color.FromArgb(118, 244, 194);
    private static readonly Color AccentHover = Color.FromArgb(161, 251, 217);
    private static readonly Color AccentInk = Color.FromArgb(13, 39, 29);
    private static readonly Color Sidebar = Color.FromArgb(19, 22, 27);
    private static readonly Color UpdateInk = Color.FromArgb(248, 208, 137);
    private static readonly Color ErrorInk = Color.FromArgb(255, 151, 156);
    private static readonly ConcurrentDictionary<(float Size, bool Bold), Font> Fonts = new();
    private static readonly Dictionary<string, AppDefinition> Products = new(StringComparer.Ordinal)
    {
        ["volt"] = new(EmblemKind.Volt, 0, Color.FromArgb(183, 244, 103), CoverPattern.Circuit),
        ["cylara-files"] = new(EmblemKind.Files, 1, Color.FromArgb(174, 153, 255), CoverPattern.Layers,
            "Cylara Files", "Browse and organize your Windows folders. Use Ask Ary to find files."),
        ["cylara-teams"] = new(EmblemKind.Teams, 2, Color.FromArgb(100, 220, 252), CoverPattern.Orbit,
            "Cylara Teams"),
        ["afterburn"] = new(EmblemKind.Afterburn, 3, Color.FromArgb(255, 153, 99), CoverPattern.Wave),
        ["cylara-cut"] = new(EmblemKind.Cut, 4, Color.FromArgb(177, 150, 255), CoverPattern.Frames),
        ["cylara-capture"] = new(EmblemKind.Capture, 5, Color.FromArgb(239, 111, 144), CoverPattern.Orbit),
        ["cylara-backup"] = new(EmblemKind.Backup, 6, Color.FromArgb(113, 232, 177), CoverPattern.Layers),
        ["cylara-convert"] = new(EmblemKind.Convert, 7, Color.FromArgb(105, 200, 248), CoverPattern.Frames),
        ["cylara-relay"] = new(EmblemKind.Relay, 8, Color.FromArgb(108, 240, 203), CoverPattern.Circuit),
        ["cylara-changelog"] = new(EmblemKind.ChangeLog, 9, Color.FromArgb(238, 187, 108), CoverPattern.Layers),
        ["crashlens"] = new(EmblemKind.CrashLens, 10, Color.FromArgb(255, 116, 122), CoverPattern.Wave),
        ["foundery"] = new(EmblemKind.Foundery, 11, Color.FromArgb(248, 173, 119), CoverPattern.Frames),
    };
    private static readonly AppDefinition DefaultProduct = new(EmblemKind.Hub, int.MaxValue, Accent, CoverPattern.Orbit);
    private static readonly Version HubVersion = typeof(HubForm).Assembly.GetName().Version!;
    private const string CheckForUpdatesLabel = "Check for updates";
    private const string UpdateHubLabel = "Update Hub";
    private readonly AppStore store;
    private readonly FlowLayoutPanel cards = new AppGrid { Name = "AppGrid" };
    private readonly TextBox search = new() { AccessibleName = "Search apps" };
    private readonly Label title = Caption("App library", Ink, 27, true);
    private readonly Label filterSummary = Caption("", Secondary, 9);
    private readonly Label source = Caption("Checking catalog…", Secondary, 9);
    private readonly Label status = Caption("", Secondary, 10);
    private readonly Button refresh = ActionButton("Refresh");
    private readonly Button updateHub = ActionButton(CheckForUpdatesLabel);
    private readonly Button cancel = ActionButton("Cancel");
    private readonly ProgressBar progress = new() { Style = ProgressBarStyle.Continuous, Maximum = 100, Minimum = 0 };
    private readonly CancellationTokenSource lifecycle = new();
    private List<CatalogApp> releases = [];
    private Dictionary<string, InstalledApp> installed = new(StringComparer.Ordinal);
    private readonly LibraryButton[] filters = [new("All apps"), new("Installed"), new("Updates")];
    private LibraryFilter activeFilter;
    private CancellationTokenSource? operation;
    private bool hubUpdateAvailable;
    private bool lifecycleDisposed;

    internal HubForm(AppStore store)
    {
        this.store = store;
        Text = "AlviNix";
        if (Environment.ProcessPath is { } processPath)
            Icon = Icon.ExtractAssociatedIcon(processPath) ?? Icon;
        AccessibleName = Text;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1120, 730);
        MinimumSize = new Size(790, 505);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Canvas;
        ForeColor = Ink;
        Font = UiFont(10);
        var container = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        };
        container.ColumnStyles.Add(new(SizeType.Absolute, 198));
        container.ColumnStyles.Add(new(SizeType.Percent, 100));
        container.RowStyles.Add(new(SizeType.Percent, 100));
        container.Controls.Add(BuildRail(), 0, 0);
        container.Controls.Add(BuildLibrary(), 1, 0);
        Controls.Add(container);
        refresh.Click += async (_, _) => await RefreshAsync();
        updateHub.Click += async (_, _) => await UpdateHubAsync();
        cancel.Click += (_, _) => operation?.Cancel();
        search.TextChanged += (_, _) => ResetGrid();
        Shown += async (_, _) => await RefreshAsync();
        // Cancels any running operation as the window closes; after Dispose the flag prevents
        // touching the disposed source.
        FormClosing += (_, _) =>
        {
            if (!lifecycleDisposed)
                lifecycle.Cancel();
        };
    }

    private Control BuildRail()
    {
        var rail = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = Sidebar,
            TabIndex = 0,
        };
        rail.Paint += (_, e) =>
        {
            using var pen = new Pen(Line);
            e.Graphics.DrawLine(pen, rail.ClientSize.Width - 1, 0,
                rail.ClientSize.Width - 1, rail.ClientSize.Height);
        };
        var logo = new Emblem(EmblemKind.Hub, Accent)
        {
            Location = new Point(18, 24),
            Size = new Size(31, 31),
        };
        var brand = Caption("AlviNix", Ink, 12, true);
        brand.Location = new Point(59, 30);
        rail.Controls.AddRange([logo, brand]);
        for (var i = 0; i < filters.Length; i++)
        {
            var filter = (LibraryFilter)i;
            var button = filters[i];
            button.Bounds = new Rectangle(14, 86 + i * 44, 170, 38);
            button.TabIndex = i;
            button.SetSelected(i == 0);
            button.Click += (_, _) =>
            {
                activeFilter = filter;
                title.Text = filter switch
                {
                    LibraryFilter.Installed => "Installed apps",
                    LibraryFilter.Updates => "Updates",
                    _ => "App library",
                };
                ResetGrid();
            };
            rail.Controls.Add(button);
        }
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 100, TabIndex = filters.Length };
        bottom.Paint += (_, eventArgs) =>
        {
            using var pen = new Pen(Line);
            eventArgs.Graphics.DrawLine(pen, 17, 0, bottom.ClientSize.Width - 17, 0);
        };
        source.Location = new Point(21, 37);
        var version = Caption("Hub " + HubVersion.ToString(3), Secondary, 9);
        version.Location = new Point(21, 63);
        var website = new LinkLabel
        {
            AutoSize = true,
            Text = "Hub website ↗",
            AccessibleName = "Open Hub website",
            LinkColor = Accent,
            ActiveLinkColor = AccentHover,
            VisitedLinkColor = Accent,
            Location = new Point(21, 12),
            Font = UiFont(9, true),
            LinkBehavior = LinkBehavior.HoverUnderline,
        };
        website.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://apps.example/hub") { UseShellExecute = true }); }
            catch (Win32Exception) { status.Text = "Windows could not open the Hub website."; }
        };
        bottom.Controls.AddRange([website, source, version]);
        rail.Controls.Add(bottom);
        return rail;
    }

    private Control BuildLibrary()
    {
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(25, 18, 20, 6),
            Margin = Padding.Empty,
            BackColor = Canvas,
            TabIndex = 1,
        };
        page.RowStyles.Add(new(SizeType.Absolute, 58));
        page.RowStyles.Add(new(SizeType.Absolute, 55));
        page.RowStyles.Add(new(SizeType.Percent, 100));
        page.RowStyles.Add(new(SizeType.Absolute, 41));
        page.ColumnStyles.Add(new(SizeType.Percent, 100));
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            TabIndex = 0,
        };
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.AutoSize));
        header.RowStyles.Add(new(SizeType.Percent, 100));
        title.Anchor = AnchorStyles.Left;
        header.Controls.Add(title, 0, 0);
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        refresh.Width = 81;
        updateHub.Width = 146;
        refresh.TabIndex = 0;
        updateHub.TabIndex = 1;
        // Sets the initial "Check for updates" text and colors before the button is laid out.
        SetHubRelease(null);
        actions.Controls.Add(refresh);
        actions.Controls.Add(updateHub);
        header.Controls.Add(actions, 1, 0);
        var controls = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            TabIndex = 1,
        };
        controls.ColumnStyles.Add(new(SizeType.Absolute, 342));
        controls.ColumnStyles.Add(new(SizeType.Percent, 100));
        controls.RowStyles.Add(new(SizeType.Percent, 100));
        var searchBox = new Panel
        {
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Height = 37,
            Margin = new Padding(0, 0, 0, 11),
            BackColor = PanelColor,
            Cursor = Cursors.IBeam,
        };
        searchBox.Paint += (_, e) =>
        {
            using var pen = new Pen(search.Focused ? Accent : Line);
            e.Graphics.DrawRectangle(pen, 0, 0, searchBox.ClientSize.Width - 1, searchBox.ClientSize.Height - 1);
            var labelEnd = LogicalToDeviceUnits(112);
            e.Graphics.DrawLine(pen, labelEnd, LogicalToDeviceUnits(9), labelEnd,
                searchBox.ClientSize.Height - LogicalToDeviceUnits(9));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var glyph = new Pen(Secondary, 1.2f);
            var y = searchBox.ClientSize.Height / 2 - 6;
            e.Graphics.DrawEllipse(glyph, 12, y, 9, 9);
            e.Graphics.DrawLine(glyph, 20, y + 8, 24, y + 12);
        };
        search.BorderStyle = BorderStyle.None;
        search.BackColor = PanelColor;
        search.ForeColor = Ink;
        search.Font = UiFont(10);
        search.Location = new Point(123, 9);
        search.Width = 211;
        var placeholder = Caption("Search apps", Secondary, 9);
        placeholder.Location = new Point(30, 9);
        placeholder.Cursor = Cursors.IBeam;
        searchBox.Controls.AddRange([search, placeholder]);
        searchBox.Click += (_, _) => search.Focus();
        placeholder.Click += (_, _) => search.Focus();
        search.GotFocus += (_, _) => searchBox.Invalidate();
        search.LostFocus += (_, _) => searchBox.Invalidate();
        filterSummary.Anchor = AnchorStyles.Left;
        filterSummary.Margin = new Padding(12, 0, 0, 3);
        controls.Controls.Add(searchBox, 0, 0);
        controls.Controls.Add(filterSummary, 1, 0);
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
            TabIndex = 3,
        };
        footer.ColumnStyles.Add(new(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new(SizeType.Absolute, 135));
        footer.ColumnStyles.Add(new(SizeType.Absolute, 83));
        footer.RowStyles.Add(new(SizeType.Percent, 100));
        status.AutoSize = false;
        status.Dock = DockStyle.Fill;
        status.Margin = new Padding(2, 0, 0, 0);
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.AutoEllipsis = true;
        status.AccessibleName = "Library status";
        footer.Controls.Add(status, 0, 0);
        progress.Height = 12;
        progress.Dock = DockStyle.None;
        progress.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        progress.Margin = new Padding(9, 0, 9, 0);
        progress.Visible = false;
        progress.AccessibleName = "Operation progress";
        footer.Controls.Add(progress, 1, 0);
        cancel.Anchor = AnchorStyles.Right;
        cancel.Width = 75;
        cancel.Visible = false;
        footer.Controls.Add(cancel, 2, 0);
        cards.Dock = DockStyle.Fill;
        cards.Margin = Padding.Empty;
        cards.Padding = Padding.Empty;
        cards.AutoScroll = true;
        cards.FlowDirection = FlowDirection.LeftToRight;
        cards.WrapContents = true;
        cards.TabIndex = 2;
        cards.AccessibleName = "App library results";
        cards.SizeChanged += (_, _) => SizeCards();
        page.Controls.Add(header, 0, 0);
        page.Controls.Add(controls, 0, 1);
        page.Controls.Add(cards, 0, 2);
        page.Controls.Add(footer, 0, 3);
        return page;
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.F))
        {
            search.Focus();
            search.SelectAll();
            return true;
        }
        if (keyData == Keys.Escape && search.Focused && search.TextLength > 0)
        {
            search.Clear();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// Does nothing while another operation runs, because RunAsync would ignore it anyway and the
    /// Hub button state would be cleared for nothing.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (operation is not null)
            return;
        // Shows "Check for updates" while checking so a stale "Update Hub" cannot start setup for
        // a release that is no longer offered.
        SetHubRelease(null);
        await RunAsync("Checking catalog…", "", async (_, token) =>
        {
            var catalogTask = store.ReadCatalogAsync(token);
            var releaseTask = store.CheckHubUpdateAsync(HubVersion, token);
            // Catalog and Hub release checks run in parallel; if either throws, RunAsync reports
            // it and neither result is applied.
            await Task.WhenAll(catalogTask, releaseTask);
            var catalog = await catalogTask;
            releases = catalog.Apps;
            source.Text = catalog.Source;
            var release = await releaseTask;
            SetHubRelease(release);
            status.Text = release is not null
                ? "Hub " + release.Version + " is available."
                : releases.Count == 0 ? "The catalog is unavailable." : "";
        }, false);
    }

    private void SetHubRelease(HubRelease? release)
    {
        var available = release is not null;
        hubUpdateAvailable = available;
        updateHub.Text = available ? UpdateHubLabel : CheckForUpdatesLabel;
        updateHub.AccessibleName = updateHub.Text;
        updateHub.AccessibleDescription = available
            ? "Version " + release!.Version + " is available."
            : "Check for a new version of AlviNix.";
        updateHub.BackColor = available ? Accent : PanelColor;
        updateHub.ForeColor = available ? AccentInk : Ink;
        updateHub.FlatAppearance.BorderColor = available ? Accent : Line;
        updateHub.FlatAppearance.MouseOverBackColor = available ? AccentHover : Hover;
        updateHub.FlatAppearance.MouseDownBackColor = available ? AccentHover : Hover;
    }

    private async Task UpdateHubAsync()
    {
        if (operation is not null)
            return;
        // Captured before the check so the first click on "Check for updates" only reports a
        // release; setup starts only when the button already offered one.
        var installRequested = hubUpdateAvailable;
        var setupStarted = false;
        await RunAsync("Checking for Hub updates…", "", async (report, token) =>
        {
            HubRelease? release;
            SetHubRelease(null);
            try { release = await store.CheckHubUpdateStrictAsync(HubVersion, token); }
            catch (Exception exception) when
                (exception is InvalidDataException or JsonException)
            {
                // If a cancel caused the failure, the cancellation is rethrown so the status reads
                // as cancelled and not as a bad manifest.
                token.ThrowIfCancellationRequested();
                throw new InvalidDataException(
                    "Cylara returned an invalid Hub release manifest.", exception);
            }
            catch (Exception exception) when
                (exception is HttpRequestException or IOException or OperationCanceledException)
            {
                // OperationCanceledException is caught here too, so a timeout becomes a retry
                // message while a real cancel is still rethrown.
                token.ThrowIfCancellationRequested();
                throw new InvalidOperationException(
                    "Could not check for Hub updates. Try again.", exception);
            }
            SetHubRelease(release);
            if (release is null)
            {
                status.Text = "AlviNix is up to date.";
                return;
            }
            if (!installRequested)
            {
                status.Text = "Hub " + release.Version + " is available.";
                return;
            }
            try
            {
                await Task.Run(() => store.StartHubSetupAsync(release, report, token), token);
                setupStarted = true;
                status.Text = "Hub setup opened.";
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                status.Text = "Hub setup was cancelled.";
            }
            catch (Win32Exception exception)
            {
                throw new InvalidOperationException(
                    "Windows could not start Hub setup. Try again.", exception);
            }
        }, true);
        // Closes only after RunAsync has finished and cleared its state, so the running setup can
        // replace the launcher.
        if (setupStarted && !IsDisposed)
            Close();
    }

    private void UpdateLibrary()
    {
        installed = store.ReadInstalled();
        RenderCards();
    }

    private void ResetGrid()
    {
        // Scrolls back to the top whenever the filter or search changes, so results are not hidden
        // below the visible area.
        cards.AutoScrollPosition = Point.Empty;
        RenderCards();
    }

    private void RenderCards()
    {
        cards.SuspendLayout();
        try
        {
            // Controls removed from a panel are not disposed automatically; disposing each old
            // card frees its handles and its context menu.
            foreach (var old in cards.Controls.Cast<Control>().ToArray()) old.Dispose();
            // Catalog entries come first; an installed app missing from the catalog still appears,
            // built from its local record. ToDictionary throws if the catalog repeats an id.
            var available = releases.ToDictionary(static app => app.Id, StringComparer.Ordinal);
            foreach (var (id, local) in installed)
                _ = available.TryAdd(id, local.App);
            // Order matches LibraryFilter (All, Installed, Updates) because counts are indexed by
            // filter position.
            var counts = new[]
            {
                available.Count,
                installed.Count,
                available.Values.Count(app => HasAppUpdate(app, installed.GetValueOrDefault(app.Id))),
            };
            for (var index = 0; index < filters.Length; index++)
            {
                filters[index].SetCount(counts[index]);
                filters[index].SetSelected(index == (int)activeFilter);
            }
            var query = search.Text.Trim();
            var visible = available.Values
                .Where(app => activeFilter switch
                {
                    LibraryFilter.Installed => installed.ContainsKey(app.Id),
                    LibraryFilter.Updates => HasAppUpdate(app, installed.GetValueOrDefault(app.Id)),
                    _ => true,
                })
                .Where(app => query.Length == 0 || MatchesQuery(app, query))
                .OrderBy(static app => Products.GetValueOrDefault(app.Id, DefaultProduct).Order)
                .ThenBy(static app => app.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            foreach (var app in visible) cards.Controls.Add(CreateCard(app, installed.GetValueOrDefault(app.Id)));
            filterSummary.Text = query.Length > 0
                ? $"{visible.Length} {(visible.Length == 1 ? "match" : "matches")}"
                : "";
            if (visible.Length == 0)
            {
                var empty = Caption(query.Length > 0
                        ? "No apps match your search."
                        : activeFilter switch
                        {
                            LibraryFilter.Installed => "Your installed apps will appear here.",
                            LibraryFilter.Updates => "No app updates available.",
                            _ => operation is not null ? "Loading apps…" : "No apps to show. Refresh to check the catalog again.",
                        },
                    Secondary, 11);
                empty.Margin = new Padding(0, 18, 0, 0);
                cards.Controls.Add(empty);
            }
            SizeCards();
        }
        finally
        {
            cards.ResumeLayout(true);
        }
    }

    private void SizeCards()
    {
        var gap = LogicalToDeviceUnits(14);
        var target = LogicalToDeviceUnits(252);
        // Reserves room for the vertical scrollbar so adding it does not wrap the last column.
        var available = Math.Max(1, cards.Width - SystemInformation.VerticalScrollBarWidth - 2);
        // Example at 96 DPI: a 1000 px grid leaves about 981 px, giving (981 + 14) / 266 = 3
        // columns, and each card is (981 - 28) / 3 = 317 px wide. Never fewer than 1 or more than
        // 4 columns.
        var columns = Math.Clamp((available + gap) / (target + gap), 1, 4);
        var width = Math.Max(1, (available - gap * (columns - 1)) / columns);
        cards.SuspendLayout();
        try
        {
            for (var index = 0; index < cards.Controls.Count; index++)
            {
                // Skips the empty-state label, which is a Label and not a card.
                if (cards.Controls[index] is not TableLayoutPanel panel) continue;
                // The last card in each row gets no right margin and forces a break, so rows
                // always hold exactly the computed column count.
                var margin = new Padding(0, 0, index % columns == columns - 1 ? 0 : gap, gap);
                if (panel.Margin != margin) panel.Margin = margin;
                if (panel.Width != width) panel.Width = width;
                cards.SetFlowBreak(panel, index % columns == columns - 1);
            }
        }
        finally
        {
            cards.ResumeLayout();
        }
    }

    /// <summary>
    /// Throws FormatException if either version string is not a valid System.Version; an app that
    /// is not installed never counts as an update.
    /// </summary>
    private static bool HasAppUpdate(CatalogApp app, InstalledApp? local) =>
        local is not null && Version.Parse(app.Version) > Version.Parse(local.App.Version);

    private static bool MatchesQuery(CatalogApp app, string query)
    {
        var product = Products.GetValueOrDefault(app.Id, DefaultProduct);
        // Matches the display name and summary shown on the card, which may differ from the
        // catalog text, as well as the id.
        return (product.Name ?? app.Name).Contains(query, StringComparison.OrdinalIgnoreCase) ||
            app.Id.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (product.Summary ?? app.Summary).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private Control CreateCard(CatalogApp app, InstalledApp? local)
    {
        var product = Products.GetValueOrDefault(app.Id, DefaultProduct);
        var name = product.Name ?? app.Name;
        var summary = product.Summary ?? app.Summary;
        // Cards built during an operation get disabled buttons; RunAsync rebuilds them afterwards
        // to enable them again.
        var busy = operation is not null;
        var hasUpdate = HasAppUpdate(app, local);
        var stateName = hasUpdate ? "Update available" :
            local is null ? "Available" : "Installed";
        var versionText = hasUpdate ?
            local!.App.Version + " → " + app.Version :
            "v" + (local?.App.Version ?? app.Version) + (local is null ? $"  ·  {app.Package.Size / 1_000_000.0:0.#} MB" : "");
        var tile = new TableLayoutPanel
        {
            Width = LogicalToDeviceUnits(252),
            Height = LogicalToDeviceUnits(239),
            Padding = new Padding(1),
            ColumnCount = 1,
            RowCount = 3,
            BackColor = PanelColor,
            AccessibleName = name,
            AccessibleDescription = $"{summary} {stateName}. {versionText}.",
        };
        tile.ColumnStyles.Add(new(SizeType.Percent, 100));
        tile.RowStyles.Add(new(SizeType.Absolute, LogicalToDeviceUnits(100)));
        tile.RowStyles.Add(new(SizeType.Percent, 100));
        tile.RowStyles.Add(new(SizeType.Absolute, LogicalToDeviceUnits(52)));
        tile.Paint += (_, e) =>
        {
            using var pen = new Pen(Line);
            e.Graphics.DrawRectangle(pen, 0, 0, tile.ClientSize.Width - 1, tile.ClientSize.Height - 1);
        };
        var cover = new AppCover(product.Color, product.Pattern) { Dock = DockStyle.Fill, Margin = Padding.Empty };
        var artwork = new Emblem(product.Artwork, product.Color)
        {
            Size = new Size(LogicalToDeviceUnits(52), LogicalToDeviceUnits(52)),
            Location = new Point(LogicalToDeviceUnits(17), LogicalToDeviceUnits(24)),
            AccessibleName = name + " app icon",
            AccessibleRole = AccessibleRole.Graphic,
        };
        cover.Controls.Add(artwork);
        var state = Caption(stateName, hasUpdate ? UpdateInk : local is null ? Ink : Accent, 8.5f, true);
        state.BackColor = Sidebar;
        state.Padding = new Padding(7, 4, 7, 4);
        cover.Controls.Add(state);
        // The badge is right-aligned by hand because the cover is a plain Panel; it is placed
        // again when either control resizes, since the badge's AutoSize width changes with font
        // scaling.
        void PositionState()
        {
            state.Location = new Point(cover.ClientSize.Width - state.Width - LogicalToDeviceUnits(10),
                LogicalToDeviceUnits(10));
        }

        cover.SizeChanged += (_, _) => PositionState();
        state.SizeChanged += (_, _) => PositionState();
        tile.Controls.Add(cover, 0, 0);
        var info = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = new Padding(LogicalToDeviceUnits(14), LogicalToDeviceUnits(10),
                LogicalToDeviceUnits(13), 0),
        };
        info.ColumnStyles.Add(new(SizeType.Percent, 100));
        info.RowStyles.Add(new(SizeType.Absolute, LogicalToDeviceUnits(27)));
        info.RowStyles.Add(new(SizeType.Percent, 100));
        var nameLabel = Caption(name, Ink, 13, true);
        nameLabel.AutoSize = false;
        nameLabel.Dock = DockStyle.Fill;
        nameLabel.AutoEllipsis = true;
        nameLabel.TextAlign = ContentAlignment.MiddleLeft;
        info.Controls.Add(nameLabel, 0, 0);
        var summaryLabel = Caption(summary, Secondary, 9.5f);
        summaryLabel.AutoSize = false;
        summaryLabel.AutoEllipsis = true;
        summaryLabel.Dock = DockStyle.Fill;
        info.Controls.Add(summaryLabel, 0, 1);
        tile.Controls.Add(info, 0, 1);
        var footer = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(LogicalToDeviceUnits(14), 0, LogicalToDeviceUnits(10), 0),
        };
        footer.ColumnStyles.Add(new(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new(SizeType.AutoSize));
        var version = Caption(versionText, Secondary, 8.5f);
        version.AutoSize = false;
        version.AutoEllipsis = true;
        version.TextAlign = ContentAlignment.MiddleLeft;
        version.Dock = DockStyle.Fill;
        footer.Controls.Add(version, 0, 0);
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        Button AddAction(string text, string accessibleName, int width, bool primary,
            Func<Button, Task> invoke)
        {
            var button = ActionButton(text, primary);
            button.Width = LogicalToDeviceUnits(width);
            button.Height = LogicalToDeviceUnits(31);
            button.Margin = new Padding(LogicalToDeviceUnits(5), 0, 0, 0);
            button.Enabled = !busy;
            button.AccessibleName = accessibleName + " " + name;
            button.Click += async (_, _) => await invoke(button);
            actions.Controls.Add(button);
            return button;
        }
        if (local is null || hasUpdate)
        {
            var actionText = hasUpdate ? "Update" : "Install";
            AddAction(actionText, actionText, 67, true, _ => RunAsync(
                (hasUpdate ? "Updating " : "Installing ") + app.Name + "…",
                app.Name + (hasUpdate ? " updated." : " installed."),
                (report, token) => Task.Run(() => store.InstallAsync(app, report, token), token), true));
        }
        // Open is the primary button only when no update competes with it.
        if (local is not null) AddAction("Open", "Open", 54, !hasUpdate,
            _ => RunAsync("Opening " + app.Name + "…", app.Name + " opened.",
                (report, token) => Task.Run(() => store.OpenAsync(app.Id, report, token), token), false));
        if (local is not null)
        {
            var menu = new ContextMenuStrip { ShowImageMargin = false };
            menu.Items.Add("Uninstall", null, async (_, _) => await ConfirmUninstallAsync(app));
            AddAction("⋯", "More actions for", 30, false, button =>
            {
                menu.Show(button, new Point(0, button.Height), ToolStripDropDownDirection.BelowLeft);
                return Task.CompletedTask;
            }).Disposed += (_, _) => menu.Dispose();
        }
        footer.Controls.Add(actions, 1, 0);
        tile.Controls.Add(footer, 0, 2);
        return tile;
    }

    private Task ConfirmUninstallAsync(CatalogApp app)
    {
        // The default button is No, so pressing Enter does not uninstall.
        if (MessageBox.Show(this, "Remove " + app.Name + " from this Windows account?",
                "Uninstall " + app.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return Task.CompletedTask;
        return RunAsync("Uninstalling " + app.Name + "…", app.Name + " uninstalled.",
            (_, token) => Task.Run(() => store.Uninstall(app.Id), token), false);
    }

    private async Task RunAsync(string phase, string completion,
        Func<IProgress<TransferProgress>, CancellationToken, Task> action,
        bool showProgress = true)
    {
        if (operation is not null)
            return;
        // Linked to the form's lifecycle so closing the window also cancels the running operation;
        // the Cancel button cancels only this one.
        using var current = CancellationTokenSource.CreateLinkedTokenSource(lifecycle.Token);
        // Setting operation first makes every other entry point (Refresh, Update Hub, card
        // buttons) return early until the finally block clears it.
        operation = current;
        refresh.Enabled = false;
        updateHub.Enabled = false;
        status.ForeColor = Secondary;
        status.Text = phase;
        progress.Visible = showProgress;
        progress.Style = ProgressBarStyle.Marquee;
        cancel.Visible = showProgress;
        // Re-renders so card buttons are created disabled while this operation runs.
        RenderCards();
        var report = new Progress<TransferProgress>(entry =>
        {
            // Progress callbacks are posted to the UI thread and can arrive after the operation
            // has ended or the form is gone; stale reports from a finished or cancelled operation
            // are dropped.
            if (IsDisposed || !ReferenceEquals(operation, current) || current.IsCancellationRequested)
                return;
            status.Text = entry.Percent is { } percent
                ? $"{entry.Phase} · {percent}%"
                : entry.Phase + "…";
            if (entry.Percent is { } value)
            {
                progress.Style = ProgressBarStyle.Continuous;
                progress.Value = Math.Clamp(value, 0, 100);
            }
            else if (progress.Visible)
            {
                progress.Style = ProgressBarStyle.Marquee;
            }
        });
        try
        {
            await action(report, current.Token);
            if (!IsDisposed && completion.Length > 0)
                status.Text = completion;
        }
        catch (OperationCanceledException)
        {
            // A cancellation the user or form did not request comes from a timeout inside the
            // action, so it is reported as a timeout rather than a cancel.
            if (!IsDisposed)
                status.Text = current.IsCancellationRequested
                    ? "Operation cancelled."
                    : "Connection timed out. Try again.";
        }
        catch (Exception exception) when
            (exception is HttpRequestException or IOException or
                InvalidDataException or UnauthorizedAccessException or
                Win32Exception or InvalidOperationException)
        {
            if (!IsDisposed)
            {
                status.ForeColor = ErrorInk;
                // InvalidOperationException and InvalidDataException carry user-facing messages
                // built by the callers, so their text is shown as is.
                status.Text = exception switch
                {
                    HttpRequestException => "The Cylara download is unavailable. Try again.",
                    UnauthorizedAccessException => "Windows denied access to the app library.",
                    Win32Exception => "Windows could not open this app.",
                    InvalidOperationException or InvalidDataException => exception.Message,
                    _ => "The Hub could not access the app files. Try again.",
                };
            }
        }
        finally
        {
            // Cleared before UpdateLibrary so the re-rendered cards are enabled and the empty-grid
            // text no longer says "Loading apps…".
            operation = null;
            if (!IsDisposed)
            {
                refresh.Enabled = true;
                updateHub.Enabled = true;
                cancel.Visible = false;
                progress.Visible = false;
                try
                {
                    // Rereads the installed apps after every operation, success or failure, so
                    // card states match what is on disk.
                    UpdateLibrary();
                }
                catch (Exception exception) when
                    (exception is IOException or UnauthorizedAccessException)
                {
                    status.Text = "The Hub could not read the Windows app library.";
                    // The installed map keeps its previous contents here; rendering again only
                    // re-enables the card buttons.
                    RenderCards();
                }
            }
        }
    }

    /// <summary>
    /// Scales a logical size by the display's DPI, 96 being 100 %; Mono's Control has no such
    /// member.
    /// </summary>
    private static new int LogicalToDeviceUnits(int value)
    {
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(value * screen.DpiX / 96);
    }

    private static Label Caption(string text, Color color, float size, bool bold = false) => new()
    {
        AutoSize = true,
        Text = text,
        ForeColor = color,
        Font = UiFont(size, bold),
        Margin = Padding.Empty,
    };

    /// <summary>
    /// Fonts are cached by size and weight and shared by all controls; they are never disposed, so
    /// the set of distinct sizes stays small.
    /// </summary>
    private static Font UiFont(float size, bool bold = false) =>
        Fonts.GetOrAdd((size, bold),
            style => new Font("Segoe UI", style.Size, style.Bold ? FontStyle.Bold : FontStyle.Regular));

    private static Button ActionButton(string text, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            AccessibleName = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : PanelColor,
            ForeColor = primary ? AccentInk : Ink,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand,
            Height = 34,
            Margin = new Padding(6, 4, 0, 2),
            Font = UiFont(9, true),
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Line;
        button.FlatAppearance.MouseOverBackColor = primary ? AccentHover : Hover;
        button.FlatAppearance.MouseDownBackColor = primary ? AccentHover : Hover;
        return button;
    }

    private sealed class AppGrid : FlowLayoutPanel
    {
        internal AppGrid() => DoubleBuffered = true;

        /// <summary>
        /// Implicit theming is turned on while the handle is being created, before
        /// base.CreateParams runs; WFO5001 marks this API as experimental.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
#if NET9_0_OR_GREATER
#pragma warning disable WFO5001
                SetStyle(ControlStyles.ApplyThemingImplicitly, true);
#pragma warning restore WFO5001
#endif
                return base.CreateParams;
            }
        }
    }

    private sealed class LibraryButton : Button
    {
        private bool selected;
        private int count;

        internal LibraryButton(string text)
        {
            Text = text;
            AccessibleName = text;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.MouseOverBackColor = Hover;
            FlatAppearance.MouseDownBackColor = Hover;
            UseVisualStyleBackColor = false;
            Font = UiFont(10, true);
            TextAlign = ContentAlignment.MiddleLeft;
            Padding = new Padding(10, 0, 28, 0);
            Cursor = Cursors.Hand;
        }

        internal void SetSelected(bool value)
        {
            selected = value;
            BackColor = selected ? Color.FromArgb(27, 46, 42) : Sidebar;
            ForeColor = selected ? Accent : Secondary;
            FlatAppearance.BorderColor = selected ? Color.FromArgb(50, 82, 70) : Sidebar;
            AccessibleDescription = $"{(selected ? "Selected. " : "")}{count} {(count == 1 ? "app" : "apps")}";
            Invalidate();
        }

        /// <summary>
        /// Only stores the value; the next SetSelected call updates the accessible text and
        /// repaints.
        /// </summary>
        internal void SetCount(int value) => count = value;

        private new int LogicalToDeviceUnits(int value) => HubForm.LogicalToDeviceUnits(value);

        /// <summary>
        /// The app count is drawn right-aligned inside the 28 px right padding that keeps the
        /// button text clear of it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var bounds = ClientRectangle;
            bounds.Width -= LogicalToDeviceUnits(13);
            TextRenderer.DrawText(e.Graphics, count.ToString(CultureInfo.CurrentCulture), Font,
                bounds, selected ? Accent : Secondary,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    private sealed class AppCover : Panel
    {
        private readonly Color color;
        private readonly CoverPattern pattern;

        internal AppCover(Color color, CoverPattern pattern)
        {
            this.color = color;
            this.pattern = pattern;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The end color adds a sixth of each product channel to a dark base, for example R 183
            // gives 18 + 30 = 48, so covers stay dark but tinted.
            using (var gradient = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(19, 24, 32),
                Color.FromArgb(18 + color.R / 6, 20 + color.G / 6, 28 + color.B / 6), 17f))
            {
                graphics.FillRectangle(gradient, ClientRectangle);
            }
            var previous = graphics.Save();
            // The pattern is centred near the right edge and scaled so 100 units match the cover
            // height, keeping it the same shape at any card size.
            graphics.TranslateTransform(Width - Math.Min(Width * .33f, 153), Height * .55f);
            graphics.ScaleTransform(Height / 100f, Height / 100f);
            using var line = new Pen(Color.FromArgb(68, color), 1);
            using var active = new Pen(Color.FromArgb(128, color), 1.3f);
            using var fill = new SolidBrush(Color.FromArgb(37, color));
            switch (pattern)
            {
                case CoverPattern.Circuit:
                case CoverPattern.Wave:
                    for (var index = 0; index < 5; index++)
                    {
                        var y = index * 14 - 28;
                        if (pattern == CoverPattern.Circuit)
                        {
                            Point[] points =
                            [
                                new(-152, y + 33), new(-46, y + 33), new(-5, y - 8),
                                new(45, y - 8), new(71, y - 34), new(160, y - 34)
                            ];
                            graphics.DrawLines(index == 2 ? active : line, points);
                            graphics.FillEllipse(fill, -9, y - 12, 8, 8);
                        }
                        else
                        {
                            Point[] points =
                            [
                                new(-154, y + 34), new(-82, y + 25), new(-37, y + 29),
                                new(6, y - 10), new(39, y - 19), new(75, y - 11), new(145, y - 31)
                            ];
                            graphics.DrawCurve(index == 2 ? active : line, points, .52f);
                        }
                    }
                    break;
                case CoverPattern.Orbit:
                    graphics.RotateTransform(-20);
                    graphics.FillEllipse(fill, -43, -29, 86, 58);
                    for (var index = 0; index < 4; index++)
                    {
                        var radiusX = 42 + index * 16;
                        graphics.DrawEllipse(index == 0 ? active : line,
                            -radiusX, -radiusX * .65f, radiusX * 2, radiusX * 1.3f);
                    }
                    break;
                case CoverPattern.Layers:
                    // Drawn from back to front so the front shape (index 0) is painted last with
                    // the active pen.
                    for (var index = 3; index >= 0; index--)
                    {
                        var y = index * 15 - 27;
                        Point[] diamond =
                        [
                            new(-81, y - 8), new(8, y - 42), new(99, y - 8), new(8, y + 25)
                        ];
                        graphics.FillPolygon(fill, diamond);
                        graphics.DrawPolygon(index == 0 ? active : line, diamond);
                    }
                    break;
                default:
                    graphics.RotateTransform(-20);
                    for (var index = 3; index >= 0; index--)
                    {
                        var offset = index * 15 - 37;
                        var rect = new Rectangle(offset - 37, -38 + index * 8, 111, 60);
                        graphics.FillRectangle(fill, rect);
                        graphics.DrawRectangle(index == 0 ? active : line, rect);
                    }
                    break;
            }
            graphics.Restore(previous);
            using var fade = new Pen(Color.FromArgb(108, color));
            graphics.DrawLine(fade, 0, Height - 1, Width, Height - 1);
        }
    }

    private sealed class Emblem : Control
    {
        private static readonly Dictionary<EmblemKind, Lazy<Bitmap?>> ProductMarks = new()
        {
            [EmblemKind.Volt] = new(() => ReadMark("volt")),
            [EmblemKind.Files] = new(() => ReadMark("files")),
            [EmblemKind.Teams] = new(() => ReadMark("teams")),
            [EmblemKind.Afterburn] = new(() => ReadMark("afterburn")),
            [EmblemKind.Cut] = new(() => ReadMark("cut")),
            [EmblemKind.CrashLens] = new(() => ReadMark("crashlens")),
            [EmblemKind.Foundery] = new(() => ReadMark("foundery")),
            [EmblemKind.Backup] = new(() => ReadMark("backup")),
            [EmblemKind.Capture] = new(() => ReadMark("capture")),
            [EmblemKind.ChangeLog] = new(() => ReadMark("changelog")),
            [EmblemKind.Convert] = new(() => ReadMark("convert")),
            [EmblemKind.Relay] = new(() => ReadMark("relay")),
        };
        private readonly EmblemKind kind;
        private readonly Color color;

        internal Emblem(EmblemKind kind, Color color)
        {
            this.kind = kind;
            this.color = color;
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            var g = eventArgs.Graphics;
            // An embedded brand mark, when present and readable, replaces the vector artwork; it
            // is scaled to fit and centred without stretching.
            if (Width > 0 && Height > 0 && ProductMarks.TryGetValue(kind, out var markLazy)
                && markLazy.Value is { } mark)
            {
                var scale = Math.Min(Width / (float)mark.Width, Height / (float)mark.Height);
                RectangleF target = new((Width - mark.Width * scale) / 2, (Height - mark.Height * scale) / 2,
                    mark.Width * scale, mark.Height * scale);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(mark, target);
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The vector artwork is drawn on a 72-by-72 grid and scaled to the control size.
            g.ScaleTransform(Width / 72f, Height / 72f);
            using var rounded = RoundTile();
            var (start, end) = kind switch
            {
                EmblemKind.Volt => (Color.FromArgb(31, 32, 53), Color.FromArgb(53, 41, 85)),
                EmblemKind.Files => (Color.FromArgb(42, 37, 87), Color.FromArgb(77, 58, 155)),
                _ => (Color.FromArgb(29 + color.R / 6, 36 + color.G / 6, 42 + color.B / 6), Color.FromArgb(24, 35, 39)),
            };
            using var gradient = new LinearGradientBrush(new Rectangle(0, 0, 72, 72), start, end, 55f);
            g.FillPath(gradient, rounded);
            if (kind == EmblemKind.Volt)
            {
                using var pen = new Pen(Color.FromArgb(75, 66, 110), 1);
                g.DrawLines(pen,
                [
                    new(2, 51), new(20, 51), new(40, 32), new(69, 32)
                ]);
                g.DrawLines(pen,
                [
                    new(3, 58), new(24, 58), new(44, 38), new(69, 38)
                ]);
                using var bolt = new SolidBrush(Color.FromArgb(195, 247, 97));
                g.FillPolygon(bolt,
                [
                    new(43, 11), new(20, 40), new(35, 40),
                    new(29, 62), new(55, 31), new(39, 31)
                ]);
                return;
            }
            if (kind == EmblemKind.Files)
            {
                using var fileTab = new GraphicsPath();
                fileTab.AddPolygon(
                [
                    new(11, 24), new(16, 19), new(29, 19), new(36, 25),
                    new(55, 25), new(60, 30), new(60, 50), new(55, 55), new(16, 55), new(11, 50)
                ]);
                using var sheet = new LinearGradientBrush(new Rectangle(11, 19, 49, 36),
                    Color.FromArgb(233, 220, 255), Color.FromArgb(173, 151, 248), 62f);
                g.FillPath(sheet, fileTab);
                using var shade = new Pen(Color.FromArgb(140, 115, 231), 1);
                g.DrawLine(shade, 14, 32, 58, 32);
                using var magnifier = new Pen(Color.FromArgb(56, 41, 112), 3.2f)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                };
                g.DrawEllipse(magnifier, 36, 36, 10, 10);
                g.DrawLine(magnifier, 44, 44, 49, 49);
                return;
            }
            using var spindle = new Pen(color, 7) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(spindle, 19, 18, 34, 36, 40, 274);
            using var dot = new SolidBrush(color);
            g.FillEllipse(dot, 48, 16, 9, 9);
        }

        /// <summary>
        /// Returns null when the resource is missing or not a readable image, and the caller falls
        /// back to vector drawing. The Bitmap copy keeps the image usable after the stream is
        /// disposed.
        /// </summary>
        private static Bitmap? ReadMark(string name)
        {
            using var stream = typeof(HubForm).Assembly.GetManifestResourceStream(
                "AlviNix.Branding." + name + ".png");
            if (stream is null) return null;
            try
            {
                using var image = Image.FromStream(stream);
                return new Bitmap(image);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The corner radius is 10.5 units on the 72-unit grid; the arcs at 51 end at 72, the tile
        /// edge.
        /// </summary>
        private static GraphicsPath RoundTile()
        {
            var path = new GraphicsPath();
            path.AddArc(0, 0, 21, 21, 180, 90);
            path.AddArc(51, 0, 21, 21, 270, 90);
            path.AddArc(51, 51, 21, 21, 0, 90);
            path.AddArc(0, 51, 21, 21, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    private enum LibraryFilter
    {
        All,
        Installed,
        Updates,
    }

    private enum CoverPattern
    {
        Circuit,
        Layers,
        Orbit,
        Wave,
        Frames,
    }

    private enum EmblemKind
    {
        Hub,
        Volt,
        Files,
        Teams,
        Afterburn,
        Cut,
        CrashLens,
        Foundery,
        Backup,
        Capture,
        ChangeLog,
        Convert,
        Relay,
    }

    private sealed record AppDefinition(EmblemKind Artwork, int Order, Color Color, CoverPattern Pattern,
        string? Name = null, string? Summary = null);

    /// <summary>
    /// Cancels the shared lifecycle source once; FormClosing checks the same flag so it never calls
    /// Cancel on a disposed source after Dispose has run.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !lifecycleDisposed)
        {
            // Stop any download, setup, open, or uninstall before native handles are released.
            lifecycleDisposed = true;
            lifecycle.Cancel();
            lifecycle.Dispose();
        }
        base.Dispose(disposing);
    }
}
