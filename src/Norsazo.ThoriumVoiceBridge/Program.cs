namespace Norsazo.ThoriumVoiceBridge;

using System.Runtime.Versioning;

internal static class Program
{
    [SupportedOSPlatform("windows7.0")]
    private static int Main()
    {
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The registry wrapper outlives the form and is disposed when Run returns or throws.
        using var registry = new WindowsVoiceRegistry();
        var service = new VoiceBridgeService(registry);
        try
        {
            Application.Run(new MainForm(service));
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show("Programmet skal køres som Administrator.", "Mangler rettigheder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 5;
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Tilføj stemmer til Thorium", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
