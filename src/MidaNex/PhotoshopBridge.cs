/*
 * Runs a script inside Photoshop through its COM automation server, choosing which registered
 * ProgID to bind. ResolveProgId returns the beta ProgID when the path names a beta install.
 * Otherwise it returns a version-numbered ProgID when that ProgID's registered server lives in the
 * given Photoshop directory, and falls back to the generic one. RunJavaScript creates the COM
 * object, calls DoJavaScript by late binding, rethrows COM and invocation failures as
 * InvalidOperationException, and releases the object.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MidaNex;

internal static class PhotoshopBridge
{
    public static void RunJavaScript(string script, string photoshopVersion, string photoshopPath)
    {
        var progId = ResolveProgId(photoshopVersion, photoshopPath);
        // Because throwOnError is false, an unregistered ProgID gives null instead of an
        // exception, and the user-facing message below is raised.
        var type = Type.GetTypeFromProgID(progId, throwOnError: false);
        if (type == null)
        {
            throw new InvalidOperationException($"未找到当前 Photoshop 对应的 COM 组件（{progId}）。请先打开 Photoshop。");
        }

        object? application = null;
        try
        {
            application = Activator.CreateInstance(type);
            type.InvokeMember(
                "DoJavaScript",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                application,
                new object?[] { script });
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            throw new InvalidOperationException("调用 Photoshop 执行脚本失败：" + ex.Message, ex);
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
        {
            throw new InvalidOperationException("Photoshop 执行脚本失败：" + ex.InnerException.Message, ex.InnerException);
        }
        finally
        {
            // Releasing in finally frees the COM reference whether DoJavaScript succeeded or
            // threw.
            if (application != null && System.Runtime.InteropServices.Marshal.IsComObject(application))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(application);
            }
        }
    }

    internal static string ResolveProgId(string photoshopVersion, string photoshopPath)
    {
        if (!string.IsNullOrWhiteSpace(photoshopPath)
            && photoshopPath.Contains("(Beta)", StringComparison.OrdinalIgnoreCase))
        {
            return "Photoshop.Application.BETA";
        }

        // Only a parseable version with major 13 or above tries a numbered ProgID, and any other
        // input goes straight to the generic name.
        if (Version.TryParse(photoshopVersion, out var version) && version.Major >= 13)
        {
            var versionedProgId = VersionProgId(version.Major);
            if (RegisteredServerMatches(versionedProgId, photoshopPath))
            {
                return versionedProgId;
            }
        }

        RegisteredServerMatches("Photoshop.Application", photoshopPath);
        return "Photoshop.Application";
    }

    internal static string VersionProgId(int photoshopMajor)
    {
        // The number is (major − 7) × 10, so major 13 gives "Photoshop.Application.60" and major
        // 20 gives "Photoshop.Application.130".
        return "Photoshop.Application." + ((photoshopMajor - 7) * 10);
    }

    internal static bool RegisteredServerMatches(string progId, string photoshopPath)
    {
        // Without a path to compare against, registration of the ProgID alone decides the match.
        if (string.IsNullOrWhiteSpace(photoshopPath))
        {
            return Type.GetTypeFromProgID(progId, throwOnError: false) != null;
        }

        try
        {
            // The ProgID's default CLSID value is looked up, then that CLSID's LocalServer32
            // command line.
            using var clsidKey = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID");
            var clsid = clsidKey?.GetValue(null)?.ToString();
            if (string.IsNullOrWhiteSpace(clsid))
            {
                return false;
            }

            using var serverKey = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\LocalServer32");
            // Quotes and the /Automation switch are stripped to leave the executable path, e.g.
            // "\"D:\Apps\Photoshop.exe\" /Automation" becomes D:\Apps\Photoshop.exe with directory
            // D:\Apps.
            var command = Regex.Replace((serverKey?.GetValue(null)?.ToString() ?? "")
                .Replace("\"", ""),
                " /Automation", "", RegexOptions.IgnoreCase)
                .Trim();
            var serverDir = Path.GetDirectoryName(command);
            // Both sides are normalised to full paths without a trailing separator and compared
            // case-insensitively, so photoshopPath is matched as the install directory, not the
            // executable.
            return !string.IsNullOrWhiteSpace(serverDir)
                && string.Equals(
                    Path.GetFullPath(serverDir).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(photoshopPath).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any registry or path error is treated as no match.
            return false;
        }
    }
}
