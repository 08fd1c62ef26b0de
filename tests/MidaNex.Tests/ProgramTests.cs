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
    private static readonly string RequestPath = Path.Combine(AppContext.BaseDirectory, "midanex-request.json");

    private static (int Code, List<string> Windows) RunMain(params string[] args)
    {
        var windows = new List<string>();
        using var closer = new System.Threading.Timer(_ =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.IsHandleCreated).ToArray())
            {
                form.BeginInvoke(new Action(() =>
                {
                    windows.Add(form.GetType().Name + "|" + form.Text + "|" + string.Join("|", form.Controls.Cast<Control>().Select(control => control.Text)));
                    form.Close();
                }));
            }
        }, null, 500, 500);
        var code = (int)typeof(PluginConfig).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
        return (code, windows);
    }

    private static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "midanex-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    [Fact]
    public void Main_takes_the_plugin_folder_from_the_arguments_or_a_fresh_request_file()
    {
        var empty = NewFolder();
        try
        {
            var missing = RunMain();
            Assert.Equal(2, missing.Code);
            Assert.Contains(missing.Windows, window => window.Contains("示例工坊插件运行器"));
            Assert.Equal(3, RunMain("--plugin-dir", empty).Code);

            var fresh = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            File.WriteAllText(RequestPath, JsonSerializer.Serialize(new { CreatedAt = fresh, PluginDir = empty }));
            Assert.Equal(3, RunMain().Code);
            File.WriteAllText(RequestPath, JsonSerializer.Serialize(new { CreatedAt = fresh - 11 * 60 * 1000, PluginDir = empty }));
            Assert.Equal(2, RunMain().Code);
        }
        finally
        {
            File.Delete(RequestPath);
            Directory.Delete(empty, true);
        }
    }
}
