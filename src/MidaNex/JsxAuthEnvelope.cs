/*
 * Builds an ExtendScript preamble that declares the product, module, script, member and
 * granted-feature variables, and joins it with the text from ActionLoader.Build before a script
 * runs. Header keeps only feature codes made of uppercase ASCII letters, digits and underscores,
 * removes duplicates and sorts them. It then emits those codes as an array, as a lookup object and
 * as one variable per code, and copies everything onto $.global inside a try block. Wrap inserts
 * the preamble as source text, while WrapJsxBin passes the binary script to eval after it, and
 * IsJsxBin lets a caller choose between them.
 */
using System.Text.Json;

namespace MidaNex;

internal static class JsxAuthEnvelope
{
    public static bool IsJsxBin(string script)
    {
        // A leading byte-order mark, spaces, tabs and line breaks are skipped, so a JSXBIN file
        // saved with a BOM is still recognised, and the marker is matched case-insensitively.
        return script.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("@JSXBIN", StringComparison.OrdinalIgnoreCase);
    }

    public static string Header(
        PluginConfig config,
        string[] grantedFeatures,
        string memberAccount,
        string memberNickname)
    {
        // A null grant list yields an empty array and an empty map, and a list such as ["B", "A",
        // "B", "bad-code"] becomes ["A", "B"].
        var features = (grantedFeatures ?? Array.Empty<string>())
            .Where(IsValidFeatureCode)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // ToDictionary cannot meet a duplicate key here because Distinct has already run with the
        // same comparer.
        var featureMap = features.ToDictionary(code => code, _ => true, StringComparer.OrdinalIgnoreCase);
        // Each granted code also becomes its own variable, e.g. "CROP_2" yields
        // MIDANEX_FEATURE_CROP_2 = true.
        var featureDeclarations = string.Join("", features.Select(code =>
            $"var MIDANEX_FEATURE_{code} = true;\n"));
        var featureGlobalAssignments = string.Join("", features.Select(code =>
            $" $.global.MIDANEX_FEATURE_{code} = true;"));
        // JsonSerializer produces quoted, escaped string literals that are also valid JavaScript,
        // and null member values are written as empty strings.
        return "var MIDANEX_AUTH_OK = \"SELTETIX_AUTH_OK_V1\";\n"
            + "var MIDANEX_PRODUCT_CODE = " + JsonSerializer.Serialize(config.ProductCode) + ";\n"
            + "var MIDANEX_MODULE_CODE = " + JsonSerializer.Serialize(config.ModuleCode) + ";\n"
            + "var MIDANEX_SCRIPT_CODE = " + JsonSerializer.Serialize(config.ScriptCode) + ";\n"
            + "var MIDANEX_MEMBER_ACCOUNT = " + JsonSerializer.Serialize(memberAccount ?? "") + ";\n"
            + "var MIDANEX_MEMBER_NICKNAME = " + JsonSerializer.Serialize(memberNickname ?? "") + ";\n"
            + "var MIDANEX_GRANTED_FEATURES = " + JsonSerializer.Serialize(features) + ";\n"
            + "var MIDANEX_FEATURES = " + JsonSerializer.Serialize(featureMap) + ";\n"
            + featureDeclarations
            + "try { $.global.MIDANEX_AUTH_OK = MIDANEX_AUTH_OK; "
            + "$.global.MIDANEX_PRODUCT_CODE = MIDANEX_PRODUCT_CODE; "
            + "$.global.MIDANEX_MODULE_CODE = MIDANEX_MODULE_CODE; "
            + "$.global.MIDANEX_SCRIPT_CODE = MIDANEX_SCRIPT_CODE; "
            + "$.global.MIDANEX_MEMBER_ACCOUNT = MIDANEX_MEMBER_ACCOUNT; "
            + "$.global.MIDANEX_MEMBER_NICKNAME = MIDANEX_MEMBER_NICKNAME; "
            + "$.global.MIDANEX_GRANTED_FEATURES = MIDANEX_GRANTED_FEATURES; "
            + "$.global.MIDANEX_FEATURES = MIDANEX_FEATURES;"
            + featureGlobalAssignments
            + " } catch (_seltetixAuthGlobalError) {}\n";
    }

    private static bool IsValidFeatureCode(string? code)
    {
        // Restricting the characters lets each code be spliced directly into a variable name such
        // as MIDANEX_FEATURE_CROP_2.
        return !string.IsNullOrWhiteSpace(code)
            && code.All(ch => char.IsAsciiLetterUpper(ch) || char.IsDigit(ch) || ch == '_');
    }

    public static string WrapJsxBin(
        string script,
        PluginConfig config,
        string[] grantedFeatures,
        string memberAccount,
        string memberNickname,
        string pluginDir)
    {
        // The binary script is JSON-encoded into a string literal for eval, so it runs after the
        // header and loader variables are declared.
        return Header(config, grantedFeatures, memberAccount, memberNickname)
            + ActionLoader.Build(pluginDir)
            + "\neval(" + JsonSerializer.Serialize(script) + ");\n";
    }

    public static string Wrap(
        string script,
        PluginConfig config,
        string[] grantedFeatures,
        string memberAccount,
        string memberNickname,
        string pluginDir)
    {
        var header = Header(config, grantedFeatures, memberAccount, memberNickname)
            + ActionLoader.Build(pluginDir);
        // A leading #target directive is kept on the first line, and a #target line with no
        // newline falls through and gets the header placed before it.
        if (script.StartsWith("#target", StringComparison.OrdinalIgnoreCase))
        {
            var newline = script.IndexOf('\n');
            if (newline >= 0)
            {
                // For example, "#target photoshop\nalert(1)" becomes "#target photoshop\n" +
                // header + "alert(1)".
                return script[..(newline + 1)] + header + script[(newline + 1)..];
            }
        }

        return header + script;
    }
}
