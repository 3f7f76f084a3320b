/*
 * Drives MainForm against a seeded test registry and checks what the window shows and does.
 * ShowForm writes a fixed set of SAPI and OneCore tokens, builds the service, shows the form and
 * pumps messages. Each test then finds the two list views, the checkbox, the button and the log by
 * type in the form's Controls. Key presses and the ItemCheck event are raised by reflection on
 * protected members, so no real input is needed. Each test clears the registry first and disposes
 * the registry object when it ends.
 */
namespace Norsazo.ThoriumVoiceBridge.Tests;

using System.Reflection;

public sealed class MainFormTests
{
    /// <summary>
    /// Seeds tokens that cover every list rule: third-party SAPI voices not yet bridged, a
    /// Microsoft voice in each hive, an unmarked OneCore voice, and a Skovtale voice that is
    /// present in both hives but marked only in OneCore. Given this set, the first test expects
    /// James and Karen on the left and Ole and Mads on the right.
    /// </summary>
    private static MainForm ShowForm(out WindowsVoiceRegistry registry)
    {
        var service = TestRegistry.Reset(out registry);
        TestRegistry.AddVoice(TestRegistry.SapiPath, "nordlys_karen_da", "Karen", "Nordlys Tale", "406");
        TestRegistry.AddVoice(TestRegistry.SapiPath, "nordlys_james_en", "James", "Nordlys Tale", "409");
        TestRegistry.AddVoice(TestRegistry.SapiPath, "skovtale_mads_da", "Mads", "Skovtale", "406");
        TestRegistry.AddVoice(TestRegistry.SapiPath, "demo_helga_da", "Helga", "Microsoft", "406");
        TestRegistry.AddVoice(TestRegistry.OneCorePath, "demo_sigrid_da", "Sigrid", "Microsoft", "406");
        TestRegistry.AddVoice(TestRegistry.OneCorePath, "fjordlyd_ole_nb", "Ole", "Fjordlyd", "414");
        // This reuses the SAPI token name above, with the language already in four-digit form and
        // the marker set, which is how an installed bridge copy looks.
        TestRegistry.AddVoice(TestRegistry.OneCorePath, "skovtale_mads_da", "Mads", "Skovtale", "0406", bridge: "1");
        var form = new MainForm(service);
        form.Show();
        // Lets queued window messages run, so whatever the form does on showing has finished
        // before the test reads its controls.
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// The index follows the order of the Controls collection, and the tests rely on 0 being the
    /// left list and 1 the right one.
    /// </summary>
    private static ListView List(Form form, int index) => form.Controls.OfType<ListView>().ElementAt(index);

    private static string[] Names(ListView list) => list.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();

    /// <summary>
    /// OnKeyDown is protected, so it is invoked by reflection; the call dispatches virtually to the
    /// form's own override.
    /// </summary>
    private static void PressKey(Form form, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [new KeyEventArgs(key)]);

    [Fact]
    public void WindowSplitsVoicesAndOnlyBridgedOnesCanBeChecked()
    {
        using var form = ShowForm(out var registry);
        using var _ = registry;
        var left = List(form, 0);
        var right = List(form, 1);

        Assert.Equal(["James", "Karen"], Names(left));
        Assert.Equal(["Ole", "Mads"], Names(right));
        // Index 0 is Ole, the OneCore voice without the bridge marker, which is expected to be
        // greyed out.
        Assert.Equal(Color.Gray, right.Items[0].ForeColor);
        // Mono's ListViewItem ignores a vetoed NewValue, so the veto is read off the event itself.
        Assert.Equal([CheckState.Unchecked, CheckState.Checked], new[] { 0, 1 }.Select(index => CheckThroughItemCheck(right, index)));
    }

    /// <summary>
    /// Raises ItemCheck for a change from Unchecked to Checked and returns the NewValue left by the
    /// form's handler. A result of Unchecked means the check was refused, so Ole at index 0 is
    /// refused and Mads at index 1 is allowed.
    /// </summary>
    private static CheckState CheckThroughItemCheck(ListView list, int index)
    {
        var args = new ItemCheckEventArgs(index, CheckState.Checked, CheckState.Unchecked);
        typeof(ListView).GetMethod("OnItemCheck", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(list, [args]);
        return args.NewValue;
    }

    [Fact]
    public void DanishOnlyFiltersBothLists()
    {
        using var form = ShowForm(out var registry);
        using var _ = registry;

        // There is only one CheckBox. Checking it keeps Karen and Mads, both tagged 406, and drops
        // James and Ole, which carry other codes.
        form.Controls.OfType<CheckBox>().Single().Checked = true;

        Assert.Equal(["Karen"], Names(List(form, 0)));
        Assert.Equal(["Mads"], Names(List(form, 1)));
    }

    [Fact]
    public void F5ReloadsVoicesFromRegistry()
    {
        using var form = ShowForm(out var registry);
        using var _ = registry;
        // Emma is written after the form has loaded, so she appears only if F5 reads the registry
        // again; the expected order also shows that names are sorted.
        TestRegistry.AddVoice(TestRegistry.SapiPath, "nordlys_emma_da", "Emma", "Nordlys Tale", "406");

        PressKey(form, Keys.F5);

        Assert.Equal(["Emma", "James", "Karen"], Names(List(form, 0)));
    }

    [Fact]
    public void ActionResultThatChangesNothingReachesTheLog()
    {
        using var form = ShowForm(out var registry);
        using var _ = registry;
        var left = List(form, 0);
        // Installed behind the window's back, so the move is skipped and only the log tells.
        TestRegistry.AddVoice(TestRegistry.OneCorePath, "nordlys_karen_da", "Karen", "Nordlys Tale", "406", bridge: "1");
        // Index 1 is Karen, because the left list is sorted as James, Karen.
        left.Items[1].Checked = true;

        form.Controls.OfType<Button>().Single().PerformClick();

        Assert.Contains("Stemmen findes allerede i Thorium.", form.Controls.OfType<RichTextBox>().Single().Text);
        // Karen leaves the left list even though nothing was copied, which shows the lists are
        // rebuilt from the registry after the action.
        Assert.Equal(["James"], Names(left));
    }

    [Fact]
    public void F12TogglesTheLog()
    {
        using var form = ShowForm(out var registry);
        using var _ = registry;
        var log = form.Controls.OfType<RichTextBox>().Single();

        // The first F12 shows the log and resizes the client area; the log already holds the
        // summary written at load, with two voices on each side.
        PressKey(form, Keys.F12);
        Assert.True(log.Visible);
        Assert.Equal(new Size(980, 580), form.ClientSize);
        Assert.Contains("Opdateret. Ikke i Thorium: 2 | I Thorium: 2", log.Text);

        // A second press hides the log again and sets the client size expected for the layout
        // without it.
        PressKey(form, Keys.F12);
        Assert.False(log.Visible);
        Assert.Equal(new Size(988, 453), form.ClientSize);
    }

    [Fact]
    public void MissingAdministratorRightIsShownToTheUser()
    {
        TestRegistry.Reset(out var registry);
        using var _ = registry;
        TestRegistry.AddVoice(TestRegistry.SapiPath, "nordlys_karen_da", "Karen", "Nordlys Tale", "406");
        // DeniedRegistry wraps the real registry, so listing and reading work and only the write
        // made by the install fails.
        using var form = new MainForm(new VoiceBridgeService(new DeniedRegistry(registry)));
        form.Show();
        Application.DoEvents();
        List(form, 0).Items[0].Checked = true;
        // Records and closes each message box the click opens.
        var captions = new List<string>();
        // The message box is modal, so PerformClick blocks inside the box's message loop. That
        // loop delivers this timer's ticks, which lets the handler record and close the box so the
        // click can return.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(open => open != form).ToList().ForEach(box => { captions.Add(box.Text); box.Close(); });
        timer.Start();

        form.Controls.OfType<Button>().Single().PerformClick();

        // A single caption means the refused write is reported by exactly one box.
        Assert.Equal(["Mangler rettigheder"], captions);
    }

    // Reads the registry but refuses every write, as Windows does for a user without administrator rights.
    private sealed class DeniedRegistry(IVoiceRegistry registry) : IVoiceRegistry
    {
        public IReadOnlyList<VoiceToken> GetVoices(VoiceRegistryHive hive) => registry.GetVoices(hive);
        public VoiceToken? GetVoice(VoiceRegistryHive hive, string tokenName) => registry.GetVoice(hive, tokenName);
        public void SetVoice(VoiceRegistryHive hive, VoiceToken voice) => throw new UnauthorizedAccessException();
        public bool DeleteVoice(VoiceRegistryHive hive, string tokenName) => throw new UnauthorizedAccessException();
    }
}
