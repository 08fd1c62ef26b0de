/*
 * Models the plugin's settings file and its encrypted package, and decides which package file to
 * run. Resolve prefers the most recently written package in a cache folder beside the install.
 * Otherwise it uses the package shipped inside the plugin folder. Cache file names are hashed from
 * the product and plugin codes, so each plugin has its own prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MidaNex;

internal sealed class PluginConfig
{
    public string PluginName { get; set; } = "";
    public string PluginCode { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ModuleCode { get; set; } = "";
    public string ScriptCode { get; set; } = "";
    public string Version { get; set; } = "";
    public string AuthMode { get; set; } = "local-dev";
    public string AuthBaseUrl { get; set; } = "https://member.studio.example";
    public string InstallRoot { get; set; } = "";
}

internal sealed class PluginPackage
{
    public string PluginCode { get; set; } = "";
    public string Version { get; set; } = "";
    public string Iv { get; set; } = "";
    public string CipherText { get; set; } = "";
}

internal static class PackageLocator
{
    public static string Resolve(PluginConfig config, string pluginDir)
    {
        var hiddenPackage = LatestHiddenPackage(config, pluginDir);
        if (!string.IsNullOrWhiteSpace(hiddenPackage)) return hiddenPackage;

        return Path.Combine(pluginDir, "plugin.qwtpkg");
    }

    public static string HiddenPackagePath(PluginConfig config, string pluginDir)
    {
        return Path.Combine(HiddenPackageDir(config, pluginDir), HiddenPackageBaseName(config) + ".dat");
    }

    private static string? LatestHiddenPackage(PluginConfig config, string pluginDir)
    {
        var dir = HiddenPackageDir(config, pluginDir);
        // A missing cache folder sends Resolve to plugin.qwtpkg without trying to list anything.
        if (!Directory.Exists(dir)) return null;
        try
        {
            var prefix = HiddenPackageBaseName(config);
            return Directory
                .EnumerateFiles(dir, prefix + "*.dat", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault()?
                .FullName;
        }
        catch
        {
            // If listing the folder fails, only the exact base-name file is tried.
            var fallback = HiddenPackagePath(config, pluginDir);
            return File.Exists(fallback) ? fallback : null;
        }
    }

    private static string HiddenPackageDir(PluginConfig config, string pluginDir)
    {
        var root = config.InstallRoot;
        if (string.IsNullOrWhiteSpace(root))
            root = Directory.GetParent(pluginDir)?.FullName ?? pluginDir;
        return Path.Combine(root, "MidaNex", "cache", "rt");
    }

    private static string HiddenPackageBaseName(PluginConfig config)
    {
        // Upper-casing makes the name independent of the letter case of the codes.
        var key = (config.ProductCode + "|" + config.PluginCode).ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("SELTETIX-HIDDEN-PACKAGE|" + key));
        // The result is the first 16 hex characters, which is 8 bytes of the hash, giving
        // "seltetix_" followed by 16 lowercase hex digits.
        return "seltetix_" + Convert.ToHexString(bytes).ToLowerInvariant()[..16];
    }
}
