/*
 * Each test prepares its own data and then calls one step directly. The steps cover choosing the
 * package file, decrypting the example package, building the JSX header that declares the licence
 * state and features, emitting one action-load call per .atn file, and choosing a Photoshop
 * ProgID.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace MidaNex.Tests;

/// <summary>
/// The steps that Program.Main takes after the licence check, each called as Main calls it, on
/// data the test makes.
/// </summary>
public class RunStepsTests
{
    /// <summary>
    /// The codes are in mixed case. The hidden copy's name below hashes "DEMO|HELLO", and it is
    /// still found with this config, which shows the resolver upper-cases both codes.
    /// </summary>
    private static readonly PluginConfig Config = new() { ProductCode = "Demo", PluginCode = "Hello", ModuleCode = "BASIC", ScriptCode = "HELLO" };

    /// <summary>
    /// BitConverter gives upper-case hex pairs joined by dashes. Removing the dashes leaves 64
    /// digits, the form that the atn_ keys use.
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
    {
        return BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");
    }

    [Fact]
    public void PackageLocator_prefers_the_newest_hidden_copy_over_the_plugin_folders_package()
    {
        var root = ProgramTests.NewFolder();
        var plugin = Directory.CreateDirectory(Path.Combine(root, "plugin")).FullName;
        var installRoot = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        // The name the installer gives a hidden copy: 16 hex digits of the hash of both codes.
        var name = "seltetix_" + Sha256Hex(Encoding.UTF8.GetBytes("SELTETIX-HIDDEN-PACKAGE|DEMO|HELLO")).ToLowerInvariant().Substring(0, 16);

        // With no hidden copy, the resolver returns the plugin folder's package path, even though
        // that file was never created.
        Assert.Equal(Path.Combine(plugin, "plugin.qwtpkg"), PackageLocator.Resolve(Config, plugin));

        var hidden = Directory.CreateDirectory(Path.Combine(installRoot, "MidaNex", "cache", "rt")).FullName;
        File.WriteAllText(Path.Combine(hidden, name + ".dat"), "older");
        File.WriteAllText(Path.Combine(hidden, name + "_2.dat"), "newer");
        // The plain copy is made an hour older, so the "_2" copy wins as the newest.
        File.SetLastWriteTimeUtc(Path.Combine(hidden, name + ".dat"), DateTime.UtcNow.AddHours(-1));
        var withRoot = new PluginConfig { ProductCode = Config.ProductCode, PluginCode = Config.PluginCode, InstallRoot = installRoot };
        Assert.Equal(Path.Combine(hidden, name + "_2.dat"), PackageLocator.Resolve(withRoot, plugin));

        // The config has no InstallRoot. The MidaNex/cache/rt folder beside the plugin folder is
        // still searched, and even an empty copy there is chosen.
        var besidePlugin = Directory.CreateDirectory(Path.Combine(root, "MidaNex", "cache", "rt")).FullName;
        File.WriteAllText(Path.Combine(besidePlugin, name + ".dat"), "");
        Assert.Equal(Path.Combine(besidePlugin, name + ".dat"), PackageLocator.Resolve(Config, plugin));
        Directory.Delete(root, true);
    }

    [Fact]
    public void CryptoBox_decrypts_the_example_package_for_its_plugin_code()
    {
        var package = JsonSerializer.Deserialize<PluginPackage>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example", "plugin.qwtpkg"), Encoding.UTF8),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        // The code passed is the example plugin's own plugin code.
        Assert.Equal("#target photoshop\nalert(\"示例插件已运行：\" + MIDANEX_MEMBER_NICKNAME);\n", CryptoBox.Decrypt(package, "DEMO_HELLO"));
    }

    [Fact]
    public void JsxAuthEnvelope_puts_the_header_after_a_target_line_and_declares_only_valid_features()
    {
        var plugin = ProgramTests.NewFolder();
        // The list holds a duplicate, a lower-case name, a hyphenated name and an empty one.
        var features = new[] { "ZED", "CROP_2", "CROP_2", "blur", "B-1", "" };

        var targeted = JsxAuthEnvelope.Wrap("#target photoshop\nalert(1);", Config, features, "member", "昵称", plugin);
        // The header goes after a "#target" first line. Without one, it goes at the very start.
        Assert.StartsWith("#target photoshop\nvar MIDANEX_AUTH_OK", targeted);
        Assert.EndsWith("\nalert(1);", targeted);
        Assert.StartsWith("var MIDANEX_AUTH_OK", JsxAuthEnvelope.Wrap("alert(1);", Config, features, "member", "昵称", plugin));

        // Only CROP_2 and ZED survive. The duplicate appears once, the names are sorted, and each
        // kept name also gets its own true flag.
        Assert.Contains("var MIDANEX_GRANTED_FEATURES = [\"CROP_2\",\"ZED\"];\n", targeted);
        Assert.Contains("var MIDANEX_FEATURE_CROP_2 = true;\nvar MIDANEX_FEATURE_ZED = true;\n", targeted);
        Assert.DoesNotContain("B-1", targeted);
        Assert.DoesNotContain("blur", targeted);

        var jsxBin = "@JSXBIN@ES@2.0@MyBbyBn0ABJAnA\"";
        // A BOM, spaces and line breaks before the marker are skipped. The marker inside a string
        // literal does not count.
        Assert.True(JsxAuthEnvelope.IsJsxBin("\uFEFF \r\n" + jsxBin));
        Assert.False(JsxAuthEnvelope.IsJsxBin("alert(\"@JSXBIN\");"));
        // Binary JSX is passed to eval as a JSON-quoted string literal after the header.
        Assert.EndsWith("\neval(" + JsonSerializer.Serialize(jsxBin) + ");\n", JsxAuthEnvelope.WrapJsxBin(jsxBin, Config, features, "member", "昵称", plugin));
        Directory.Delete(plugin, true);
    }

    [Fact]
    public void ActionLoader_loads_each_atn_file_once_in_path_order_keyed_by_its_content()
    {
        var plugin = ProgramTests.NewFolder();
        // When no .atn files are present, no load call is emitted.
        Assert.DoesNotContain("SeltetixLoadAction", JsxAuthEnvelope.Wrap("alert(1);", Config, Array.Empty<string>(), "", "", plugin));

        // The extensions vary in case and the files sit in nested folders. Each file holds a
        // distinct byte, so their hashes differ.
        var files = new[] { Path.Combine(plugin, "a.atn"), Path.Combine(plugin, "b", "Two.ATN"), Path.Combine(plugin, "c", "three.Atn") };
        for (var i = 0; i < files.Length; i++)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(files[i])!);
            File.WriteAllBytes(files[i], new[] { (byte)i });
        }
        // A non-.atn file must produce no call.
        File.WriteAllText(Path.Combine(plugin, "notes.txt"), "");

        var wrapped = JsxAuthEnvelope.Wrap("alert(1);", Config, Array.Empty<string>(), "", "", plugin);
        // The first group is the JSON-quoted path. Deserializing it undoes escaped backslashes.
        var calls = Regex.Matches(wrapped, "SeltetixLoadAction\\((\"[^\"]*\"), \"(atn_[0-9A-F]{64})\"\\);")
            .Cast<Match>()
            .Select(call => JsonSerializer.Deserialize<string>(call.Groups[1].Value) + " " + call.Groups[2].Value);
        // The calls follow path order, and each key is "atn_" plus the SHA-256 of the file's
        // bytes.
        Assert.Equal(files.Select(file => file + " atn_" + Sha256Hex(File.ReadAllBytes(file))), calls);
        Directory.Delete(plugin, true);
    }

    [Fact]
    public void PhotoshopBridge_picks_the_beta_progid_from_the_path_and_maps_versions()
    {
        // A "(Beta)" install path gives the BETA ProgID, whatever the version string.
        Assert.Equal("Photoshop.Application.BETA", PhotoshopBridge.ResolveProgId("25.0", "C:\\Program Files\\Adobe\\Adobe Photoshop (Beta)"));
        // Major version 25 maps to the ".180" suffix.
        Assert.Equal("Photoshop.Application.180", PhotoshopBridge.VersionProgId(25));
    }
}
