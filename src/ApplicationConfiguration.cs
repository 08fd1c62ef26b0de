/// <summary>
/// Process-wide Windows Forms setup; Main calls it first, before any message box or form exists.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // This throws once any window has been created in the process, so it must stay ahead of
        // the first UI call.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}
