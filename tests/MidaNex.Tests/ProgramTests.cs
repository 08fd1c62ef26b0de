using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace MidaNex.Tests;

/// <summary>
/// Runs Program.Main as the program starts it, closing each window it opens. These tests stay in
/// one class so that they never run at once.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Main reads this file when called with no arguments. A request written just now steers it to
    /// PluginDir. One eleven minutes old ends with the same exit 2 as having no request.
    /// </summary>
    private static readonly string RequestPath = Path.Combine(AppContext.BaseDirectory, "midanex-request.json");

    /// <summary>
    /// A pool timer fires every 500 ms. For each form, it posts a record and a Close to that form's
    /// own thread. The record is the type name, title and control texts joined by "|". Closing the
    /// forms lets a modal Main return.
    /// </summary>
    private static (int Code, List<string> Windows) RunMain(params string[] args)
    {
        var windows = new List<string>();
        using var closer = new System.Threading.Timer(_ =>
        {
            // BeginInvoke needs a window handle, so forms without one wait for a later tick.
            // ToArray takes a snapshot, because closing forms changes OpenForms.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.IsHandleCreated).ToArray())
            {
                form.BeginInvoke(new Action(() =>
                {
                    windows.Add(form.GetType().Name + "|" + form.Text + "|" + string.Join("|", form.Controls.Cast<Control>().Select(control => control.Text)));
                    form.Close();
                }));
            }
        }, null, 500, 500);
        // The entry point is invoked by reflection, with args as its single string[] parameter.
        // The unboxed int is the exit code.
        var code = (int)typeof(PluginConfig).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
        return (code, windows);
    }

    internal static string NewFolder()
    {
        // A Guid makes the name unique. The caller deletes the folder.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "midanex-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// Copies the README's example plugin folder into a new folder of its own.
    /// </summary>
    internal static string CopyExample()
    {
        // The copy sits one level down, so callers delete its parent folder. Only top-level files
        // are copied.
        var plugin = Directory.CreateDirectory(Path.Combine(NewFolder(), "example")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "example")))
        {
            File.Copy(file, Path.Combine(plugin, Path.GetFileName(file)));
        }
        return plugin;
    }

    [Fact]
    public void Main_stops_before_the_licence_check_without_a_plugin_folder_or_its_files()
    {
        var empty = NewFolder();
        var plugin = CopyExample();
        // Without the package file, the plugin folder is incomplete.
        File.Delete(Path.Combine(plugin, "plugin.qwtpkg"));
        try
        {
            // Nothing listens at the example's AuthBaseUrl, so asking the server would exit 4.
            Assert.Equal(3, RunMain("--plugin-dir", plugin).Code);

            // With no arguments and no request file, Main exits 2 after showing a window with the
            // runner's title.
            var missing = RunMain();
            Assert.Equal(2, missing.Code);
            Assert.Contains(missing.Windows, window => window.Contains("示例工坊插件运行器"));
            Assert.Equal(3, RunMain("--plugin-dir", empty).Code);

            var fresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            File.WriteAllText(RequestPath, JsonSerializer.Serialize(new { CreatedAt = fresh, PluginDir = empty }));
            Assert.Equal(3, RunMain().Code);
            // This request is eleven minutes old.
            File.WriteAllText(RequestPath, JsonSerializer.Serialize(new { CreatedAt = fresh - 11 * 60 * 1000, PluginDir = empty }));
            Assert.Equal(2, RunMain().Code);
        }
        finally
        {
            // Deleting the request file keeps later argument-free runs from being steered.
            File.Delete(RequestPath);
            Directory.Delete(empty, true);
            Directory.Delete(Path.GetDirectoryName(plugin)!, true);
        }
    }

    [Fact]
    public void Main_shows_the_member_servers_refusal_and_exits_4()
    {
        var plugin = CopyExample();
        var authBaseUrl = JsonDocument.Parse(File.ReadAllText(Path.Combine(plugin, "plugin.json"))).RootElement.GetProperty("AuthBaseUrl").GetString()!;
        var stub = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "MemberServer.exe") + "\" " + new Uri(authBaseUrl).Port)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using var server = Process.Start(stub)!;
        try
        {
            // The stand-in prints its line once it listens.
            server.StandardOutput.ReadLine();
            var run = RunMain("--plugin-dir", plugin);
            Assert.Equal(4, run.Code);
            Assert.Contains(run.Windows, window => window.StartsWith("AuthWarningForm|示例插件|") && window.Contains("未获得授权。"));
        }
        finally
        {
            server.Kill();
            Directory.Delete(Path.GetDirectoryName(plugin)!, true);
        }
    }
}
