/*
 * Entry point of the plugin runner. It finds the plugin folder, reads its settings, locates the
 * encrypted package, checks the licence, decrypts the script and hands it to Photoshop. The folder
 * comes from the command line, or else from a recent launcher request file next to the executable,
 * which can also name the Photoshop version and path. Each failure shows a message and returns its
 * own exit code: 2 for no folder, 3 for missing files, 4 for a refused licence and 1 for any
 * exception, with 0 on success.
 */
using System;
using System.IO;
using System.Text.Json;
using static System.Text.Encoding;

namespace MidaNex;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            var request = ReadLauncherRequest();
            var pluginDir = ArgValue(args, "--plugin-dir");
            // The command-line argument wins; the request file is only a fallback.
            if (string.IsNullOrWhiteSpace(pluginDir)) pluginDir = request?.PluginDir;
            if (string.IsNullOrWhiteSpace(pluginDir))
            {
                System.Windows.Forms.MessageBox.Show("缺少插件目录参数。请从 Photoshop 菜单启动，或重新安装插件。", "示例工坊插件运行器", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return 2;
            }
            var configPath = Path.Combine(pluginDir, "plugin.json");
            if (!File.Exists(configPath))
            {
                System.Windows.Forms.MessageBox.Show("插件文件不完整。请重新运行安装包修复。", "示例工坊插件运行器", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return 3;
            }
            var config = JsonSerializer.Deserialize<PluginConfig>(File.ReadAllText(configPath, UTF8), JsonOptions())
                ?? throw new InvalidOperationException("插件配置读取失败。");
            var packagePath = PackageLocator.Resolve(config, pluginDir);
            if (!File.Exists(packagePath))
            {
                System.Windows.Forms.MessageBox.Show("插件加密包缺失。请重新运行安装包修复。", "示例工坊插件运行器", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return 3;
            }
            var authResult = AuthService.Authorize(config);
            if (!authResult.Success)
            {
                AuthWarningForm.ShowDialog(config.PluginName, authResult.Message);
                return 4;
            }
            // Only messages with the AuthService notice prefix are shown, so a plain success with
            // no notice runs without a dialog.
            if (authResult.Message.StartsWith("提醒：", StringComparison.Ordinal))
            {
                System.Windows.Forms.MessageBox.Show(authResult.Message, config.PluginName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            var package = JsonSerializer.Deserialize<PluginPackage>(File.ReadAllText(packagePath, UTF8), JsonOptions())
                ?? throw new InvalidOperationException("插件包读取失败。");
            var script = CryptoBox.Decrypt(package, config.PluginCode);
            // The script is wrapped one of two ways depending on whether JsxAuthEnvelope.IsJsxBin
            // recognises it; both ways pass the granted features and member details.
            if (JsxAuthEnvelope.IsJsxBin(script))
            {
                var wrappedJsxBin = JsxAuthEnvelope.WrapJsxBin(script, config, authResult.GrantedFeatures, authResult.MemberAccount, authResult.MemberNickname, pluginDir);
                PhotoshopBridge.RunJavaScript(wrappedJsxBin, request?.PhotoshopVersion, request?.PhotoshopPath);
            }
            else
            {
                var wrappedScript = JsxAuthEnvelope.Wrap(script, config, authResult.GrantedFeatures, authResult.MemberAccount, authResult.MemberNickname, pluginDir);
                PhotoshopBridge.RunJavaScript(wrappedScript, request?.PhotoshopVersion, request?.PhotoshopPath);
            }
            return 0;
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show("运行失败：" + FriendlyExceptionMessage(ex), "示例工坊插件运行器", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string FriendlyExceptionMessage(Exception ex)
    {
        // Reflection can wrap the real error in TargetInvocationException, possibly more than
        // once, so the chain is unwrapped to reach the inner message.
        while (ex is System.Reflection.TargetInvocationException && ex.InnerException is not null)
        {
            ex = ex.InnerException;
        }

        return ex.Message;
    }

    private static string? ArgValue(string[] args, string name)
    {
        // The loop stops one short of the end, so a name in last place with no value after it
        // yields null; the first match wins and case is ignored.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        }
        return null;
    }

    private static LauncherRequest? ReadLauncherRequest()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "midanex-request.json");
            if (!File.Exists(path)) return null;
            var request = JsonSerializer.Deserialize<LauncherRequest>(File.ReadAllText(path, UTF8), JsonOptions());
            if (request is null || string.IsNullOrWhiteSpace(request.PluginDir)) return null;
            // CreatedAt is Unix milliseconds; a request older than 10 minutes is ignored, as is
            // any file that fails to read or parse.
            var age = DateTimeOffset.Now - DateTimeOffset.FromUnixTimeMilliseconds(request.CreatedAt);
            return age.TotalMinutes <= 10 ? request : null;
        }
        catch
        {
            return null;
        }
    }

    private static JsonSerializerOptions JsonOptions() => new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}

internal sealed class LauncherRequest
{
    public long CreatedAt { get; set; }
    public string PluginDir { get; set; } = "";
    public string PhotoshopVersion { get; set; } = "";
    public string PhotoshopPath { get; set; } = "";
}
