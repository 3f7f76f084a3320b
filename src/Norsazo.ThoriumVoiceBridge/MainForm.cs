/*
 * Shows a fixed-size window with two check-box lists of voices and moves the checked ones between
 * them through the service. The right list shows the OneCore voices. The left list shows the SAPI
 * voices whose token names are not among those OneCore rows. Both lists leave out voices flagged
 * as Microsoft and can be narrowed to the "0406" language code by the Danish-only check box.
 * Checking an item in one list clears the other, so the action button either installs the left
 * list's checked voices or removes the right list's. After each action both lists are rebuilt. F5
 * also refreshes, and F12 shows or hides a timestamped log.
 */
namespace Norsazo.ThoriumVoiceBridge;

using System.Runtime.Versioning;
using System.Security;

[SupportedOSPlatform("windows7.0")]
internal sealed class MainForm : Form
{
    private readonly VoiceBridgeService service;
    private readonly ListView leftList;
    private readonly ListView rightList;
    private readonly CheckBox danishOnly;
    private readonly Button actionButton;
    private readonly Label statusLabel;
    private readonly RichTextBox logBox;
    private readonly Label leftLabel;
    private readonly Label rightLabel;
    /// <summary>
    /// The log box starts at y = 417, below the 453-pixel-high normal client area, so it cannot be
    /// seen there; logSize is 580 high, enough for its bottom edge at 417 + 140 = 557.
    /// </summary>
    private readonly Size normalSize = new(988, 453);
    private readonly Size logSize = new(980, 580);

    public MainForm(VoiceBridgeService service)
    {
        this.service = service;
        Text = "Tilføj stemmer til Thorium";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        ShowIcon = true;
        MaximizeBox = false;
        KeyPreview = true;
        ClientSize = normalSize;
        Font = new Font("Segoe UI", 9F);

        // If neither resource lookup finds the icon, the form keeps the default icon and no error
        // is raised.
        using var iconStream = OpenEmbeddedAsset("KB_icon.ico");
        if (iconStream is not null)
        {
            Icon = new Icon(iconStream);
        }

        var heading = new Label { Text = "Tilføj stemmer til Thorium", Location = new Point(12, 12), Size = new Size(500, 24), Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
        statusLabel = new Label { Location = new Point(12, 38), Size = new Size(680, 32), AutoSize = false };
        var logo = new PictureBox { Location = new Point(770, 15), Size = new Size(190, 55), SizeMode = PictureBoxSizeMode.Zoom, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        using var logoStream = OpenEmbeddedAsset("KB_logo.png");
        if (logoStream is not null)
        {
            // Image.FromStream needs its stream to stay open while the image lives. A Bitmap copy
            // is therefore kept, and both the temporary image and the stream are disposed when the
            // constructor ends.
            using var image = Image.FromStream(logoStream);
            logo.Image = new Bitmap(image);
        }

        danishOnly = new CheckBox { Text = "Vis kun Dansk", AutoSize = true, Location = new Point(12, 74) };
        leftLabel = new Label { Text = "Ikke i Thorium", AutoSize = true, Location = new Point(12, 100) };
        rightLabel = new Label { Text = "I Thorium", AutoSize = true, Location = new Point(520, 100) };
        leftList = CreateListView();
        rightList = CreateListView();

        ConfigureList(leftList, new Point(12, 122));
        ConfigureList(rightList, new Point(520, 122));

        // The button starts disabled with a dash; UpdateActionButton changes its text and state
        // whenever a check changes.
        actionButton = new Button { Text = "—", Location = new Point(458, 202), Size = new Size(56, 120), Enabled = false, Font = new Font("Segoe UI", 8F) };
        logBox = new RichTextBox { Location = new Point(12, 417), Size = new Size(948, 140), ReadOnly = true, Visible = false };

        Controls.AddRange([heading, statusLabel, logo, danishOnly, leftLabel, rightLabel, leftList, rightList, actionButton, logBox]);

        WireEvents();
        // The lists are first filled when the window is shown, and again on F5, after a filter
        // change or after an action.
        Shown += (_, _) => RefreshLists();
        KeyDown += OnKeyDown;
    }

    private static ListView CreateListView()
    {
        return new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HideSelection = false,
            MultiSelect = true,
            CheckBoxes = true,
            Size = new Size(440, 280),
        };
    }

    /// <summary>
    /// Kept in each item's Tag. CanSelect false grays the row and makes OnItemCheck refuse to check
    /// it.
    /// </summary>
    private sealed record VoiceRow(VoiceToken Voice, bool CanSelect);

    private static void ConfigureList(ListView list, Point location)
    {
        list.Location = location;
        list.Columns.Add("Navn");
        list.Columns.Add("Leverandør");
        list.Columns.Add("Sprog");
    }

    private void WireEvents()
    {
        leftList.ItemCheck += (_, args) => OnItemCheck(leftList, args, true);
        rightList.ItemCheck += (_, args) => OnItemCheck(rightList, args, false);
        leftList.ItemChecked += (_, _) => UpdateActionButton();
        rightList.ItemChecked += (_, _) => UpdateActionButton();
        danishOnly.CheckedChanged += (_, _) => RefreshLists();
        actionButton.Click += (_, _) => RunAction();
    }

    /// <summary>
    /// ItemCheck fires before the state changes, so setting NewValue vetoes the click. Clearing the
    /// other list keeps the checks in one list only, which RunAction depends on when it chooses its
    /// source.
    /// </summary>
    private void OnItemCheck(ListView source, ItemCheckEventArgs args, bool isLeftList)
    {
        if (args.Index < 0 || args.Index >= source.Items.Count)
        {
            return;
        }

        // The cast assumes every item was added by AddRow.
        if (!((VoiceRow)source.Items[args.Index].Tag!).CanSelect && args.NewValue == CheckState.Checked)
        {
            args.NewValue = CheckState.Unchecked;
            System.Media.SystemSounds.Beep.Play();
            return;
        }

        if (args.NewValue == CheckState.Checked)
        {
            // Unchecking the other list raises its ItemChecked events, which in turn update the
            // action button.
            UncheckAll(isLeftList ? rightList : leftList);
        }
    }

    private void RefreshLists()
    {
        // Clearing the lists drops every check, so after a refresh the button is disabled again.
        leftList.Items.Clear();
        rightList.Items.Clear();
        SetStatus();

        var oneCore = service.GetOneCoreVoices()
            .Where(voice => !danishOnly.Checked || voice.LanguageHex == "0406")
            .Where(voice => !voice.IsMicrosoft)
            .OrderBy(voice => voice.Vendor)
            .ThenBy(voice => voice.Name)
            .ThenBy(voice => voice.TokenName)
            .ToArray();
        // The comparison is ordinal, so token names that differ only in case count as different
        // voices.
        var oneCoreNames = oneCore.Select(voice => voice.TokenName).ToHashSet(StringComparer.Ordinal);
        foreach (var voice in oneCore)
        {
            // Only voices the service reports as bridged can be checked for removal; the other
            // OneCore voices are shown in gray.
            AddRow(rightList, voice, voice.IsBridged);
        }

        foreach (var voice in service.GetSapiVoices()
            .Where(voice => !oneCoreNames.Contains(voice.TokenName))
            .Where(voice => !danishOnly.Checked || voice.LanguageHex == "0406")
            .Where(voice => !voice.IsMicrosoft)
            .OrderBy(voice => voice.Vendor)
            .ThenBy(voice => voice.Name)
            .ThenBy(voice => voice.TokenName)
        )
        {
            AddRow(leftList, voice, true);
        }

        SetEqualColumnWidths(leftList);
        SetEqualColumnWidths(rightList);

        UpdateActionButton();
        Log($"Opdateret. Ikke i Thorium: {leftList.Items.Count} | I Thorium: {rightList.Items.Count}");
    }

    /// <summary>
    /// First tries the exact resource name, then any name ending in "." plus the file name, such as
    /// a namespace-prefixed "X.KB_logo.png". Returns null when neither matches, and the caller
    /// disposes the stream.
    /// </summary>
    private static Stream? OpenEmbeddedAsset(string fileName)
    {
        var assembly = typeof(MainForm).Assembly;
        var stream = assembly.GetManifestResourceStream(fileName);
        stream ??= assembly.GetManifestResourceNames()
            .Where(resourceName => resourceName.EndsWith($".{fileName}", StringComparison.Ordinal))
            .Select(assembly.GetManifestResourceStream)
            .FirstOrDefault(stream => stream is not null);
        return stream;
    }

    private static void AddRow(ListView list, VoiceToken voice, bool canSelect)
    {
        // Falls back to DisplayName when the token has no Name attribute.
        var item = new ListViewItem(voice.Name ?? voice.DisplayName);
        item.SubItems.Add(voice.Vendor ?? string.Empty);
        item.SubItems.Add(VoiceBridgeService.LanguageLabel(voice.Language));
        item.Tag = new VoiceRow(voice, canSelect);
        if (!canSelect)
        {
            item.ForeColor = Color.Gray;
        }
        list.Items.Add(item);
    }

    private void RunAction()
    {
        // Checks are kept to one list, so this picks the list that has them. With nothing checked
        // the button is disabled, and if it ran anyway the empty right list would do nothing.
        var source = leftList.CheckedItems.Count > 0 ? leftList : rightList;

        // The rows are copied before the loop because RefreshLists rebuilds the items afterwards.
        var rows = source.CheckedItems
            .Cast<ListViewItem>()
            .Select(item => (VoiceRow)item.Tag!)
            .ToArray();

        var changedCount = 0;
        var accessDenied = false;
        foreach (var row in rows)
        {
            // Each voice is handled on its own; one failure is logged and the rest still run. A missing
            // administrator right is also shown to the user after the loop.
            try
            {
                var result = source == leftList
                    ? service.InstallVoice(row.Voice.TokenName)
                    : service.RemoveVoice(row.Voice.TokenName);
                if (result.Changed)
                {
                    changedCount++;
                }
                Log(result.Message);
            }
            catch (Exception exception)
            {
                Log($"FEJL ({row.Voice.TokenName}): {exception.Message}");
                // Either exception type sets the flag, and the warning is shown once after all
                // voices are tried.
                accessDenied |= exception is UnauthorizedAccessException or SecurityException;
            }
        }

        // The lists are rebuilt before the message boxes so they already show the new state.
        RefreshLists();
        if (changedCount > 0)
        {
            MessageBox.Show(
                source == leftList
                    ? "Stemmen er tilføjet til Thorium. Genstart Thorium for at bruge den nye stemme."
                    : "Stemmen er fjernet fra Thorium. Genstart Thorium for at bruge ændringen.",
                "Info",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        if (accessDenied)
        {
            MessageBox.Show("Programmet skal køres som Administrator.", "Mangler rettigheder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void UpdateActionButton()
    {
        var leftChecked = leftList.CheckedItems.Count;
        var rightChecked = rightList.CheckedItems.Count;

        // Checks in both lists are treated like no checks: the button is disabled.
        if (leftChecked > 0 && rightChecked > 0)
        {
            actionButton.Text = "—";
            actionButton.Enabled = false;
        }
        else if (leftChecked > 0)
        {
            actionButton.Text = "Flyt\n→";
            actionButton.Enabled = true;
        }
        else if (rightChecked > 0)
        {
            actionButton.Text = "←\nFjern";
            actionButton.Enabled = true;
        }
        else
        {
            actionButton.Text = "—";
            actionButton.Enabled = false;
        }
    }

    private void SetStatus()
    {
        statusLabel.Text = "Tilføj eller fjern oplæsningsstemmer, så de kan bruges i Thorium Reader.";
        statusLabel.ForeColor = SystemColors.ControlText;
    }

    private void UncheckAll(ListView list)
    {
        foreach (ListViewItem item in list.Items)
        {
            item.Checked = false;
        }
    }

    private void SetEqualColumnWidths(ListView list)
    {
        // Integer division spreads the width minus 16 pixels evenly over the columns. A 436-pixel
        // client width, for example, gives (436 - 16) / 3 = 140 per column.
        var width = (list.ClientSize.Width - 16) / list.Columns.Count;
        foreach (ColumnHeader column in list.Columns)
        {
            column.Width = width;
        }
    }

    private void Log(string message)
    {
        logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        // Moving the caret to the end and scrolling keeps the newest line in view.
        logBox.SelectionStart = logBox.TextLength;
        logBox.ScrollToCaret();
    }

    /// <summary>
    /// KeyPreview is set in the constructor so these keys reach the form even when a list has
    /// focus.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.KeyCode == Keys.F5)
        {
            RefreshLists();
            args.Handled = true;
        }
        else if (args.KeyCode == Keys.F12)
        {
            logBox.Visible = !logBox.Visible;
            // Resizing uncovers or hides the log area below the lists.
            ClientSize = logBox.Visible ? logSize : normalSize;
            args.Handled = true;
        }
    }
}
