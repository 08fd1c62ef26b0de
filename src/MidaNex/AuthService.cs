/*
 * Checks the plugin licence against the member server and falls back to a locally stored copy of
 * the last granted session when the server can't be reached. Authorize sends the product, plugin
 * and machine identity plus any cached token, saves a granted answer to a cache file per product,
 * and returns an AuthResult. Only HTTP failures and timeouts lead to Offline. Offline accepts the
 * copy while the server's last clock, advanced by the local time elapsed since, is within the
 * offline deadline. AuthWarningForm is the dialog for a failed check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace MidaNex;

internal sealed class AuthResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string[] GrantedFeatures { get; set; } = Array.Empty<string>();
    public string MemberAccount { get; set; } = "";
    public string MemberNickname { get; set; } = "";
    public bool ConnectivityFailure { get; set; }
}

/// <summary>
/// Fixed-size dialog with a warning icon, the message, a contact link and one button that is both
/// accept and cancel, so Enter and Esc both close it.
/// </summary>
internal sealed class AuthWarningForm : System.Windows.Forms.Form
{
    private const string ContactUrl = "https://studio.example/feedback.html";

    private AuthWarningForm(string title, string message)
    {
        // A blank plugin name falls back to the runner's default title.
        Text = string.IsNullOrWhiteSpace(title) ? "示例工坊插件运行器" : title;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(360, 190);
        BackColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 9F);

        var icon = new PictureBox
        {
            Left = 38,
            Top = 42,
            Width = 42,
            Height = 42,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Image = SystemIcons.Warning.ToBitmap()
        };

        // AutoEllipsis cuts a long message with an ellipsis instead of enlarging the fixed dialog.
        var label = new Label
        {
            Text = message,
            Left = 96,
            Top = 42,
            Width = 220,
            Height = 32,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };

        var link = new LinkLabel
        {
            Text = "请联系示例工坊开通授权",
            Left = 96,
            Top = 82,
            Width = 220,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            LinkColor = Color.FromArgb(24, 92, 180),
            ActiveLinkColor = Color.FromArgb(16, 70, 150),
            VisitedLinkColor = Color.FromArgb(24, 92, 180)
        };
        link.LinkClicked += (_, _) => OpenUrl(ContactUrl, "联系示例工坊");

        var ok = new Button
        {
            Text = "确定",
            Left = 214,
            Top = 138,
            Width = 96,
            Height = 32,
            DialogResult = DialogResult.OK
        };
        AcceptButton = ok;
        CancelButton = ok;

        Controls.AddRange(new Control[] { icon, label, link, ok });
    }

    public static void ShowDialog(string title, string message)
    {
        using var form = new AuthWarningForm(title, message);
        form.ShowDialog();
    }

    private static void OpenUrl(string url, string title)
    {
        try
        {
            // UseShellExecute lets the shell open the link in the default handler; if starting it
            // throws, the link is shown in a message box instead.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            System.Windows.Forms.MessageBox.Show("请访问：" + url, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}

/// <summary>
/// Server reply shape; the payload is read only when the success flag is true.
/// </summary>
internal sealed class AuthEnvelope<T>
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public T? Data { get; set; }
}

internal sealed class AuthSession
{
    public string Token { get; set; } = "";
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    [JsonPropertyName("expire_at")]
    public string ExpireAt { get; set; } = "";
    [JsonPropertyName("auth_notice")]
    public string AuthNotice { get; set; } = "";
    [JsonPropertyName("server_time")]
    public string ServerTime { get; set; } = "";
    [JsonPropertyName("offline_grace_days")]
    public int OfflineGraceDays { get; set; }
    [JsonPropertyName("offline_valid_until")]
    public string OfflineValidUntil { get; set; } = "";
    [JsonPropertyName("granted_features")]
    public string[] GrantedFeatures { get; set; } = Array.Empty<string>();
    [JsonPropertyName("available_features")]
    public AvailableFeature[] AvailableFeatures { get; set; } = Array.Empty<AvailableFeature>();
}

internal sealed class AvailableFeature
{
    public string Code { get; set; } = "";
    [JsonPropertyName("is_granted")]
    public bool IsGranted { get; set; }
    [JsonPropertyName("offline_valid_until")]
    public string OfflineValidUntil { get; set; } = "";
}

internal sealed class CachedFeature
{
    public string Code { get; set; } = "";
    public bool IsGranted { get; set; }
    public string OfflineValidUntilUtc { get; set; } = "";
}

/// <summary>
/// Offline copy of a granted session; times are stored as round-trip UTC strings, and an empty
/// string means the source value did not parse.
/// </summary>
internal sealed class CachedAuth
{
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Token { get; set; } = "";
    public string ExpireAt { get; set; } = "";
    public string MachineCode { get; set; } = "";
    public string ServerTimeUtc { get; set; } = "";
    public string OfflineValidUntilUtc { get; set; } = "";
    public string LastVerifiedLocalUtc { get; set; } = "";
    public string LastSeenLocalUtc { get; set; } = "";
    public CachedFeature[] Features { get; set; } = Array.Empty<CachedFeature>();
}

/// <summary>
/// The licence check. The member server's answer decides; the DPAPI-protected copy of the last
/// granted session is used only when the server cannot be reached.
/// </summary>
internal static class AuthService
{
    private const string Notice = "提醒：";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public static AuthResult Authorize(PluginConfig config)
    {
        // Uppercase hex SHA-256 of a fixed prefix and the machine name, so it is stable across
        // runs on one computer but changes if the computer is renamed.
        var machineCode = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("MIDANEX-MACHINE|" + Environment.MachineName)));
        var cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidaNex", "auth_" + config.ProductCode + ".dat");
        // A missing or unreadable cache gives null, which means an empty token in the request and
        // no offline fallback later.
        var cached = ReadCache(cachePath);
        AuthEnvelope<AuthSession>? envelope;
        try
        {
            // Snake-case naming turns the members into keys such as product_code and
            // plugin_version, the latter taken from config.Version.
            var request = JsonSerializer.Serialize(new
            {
                config.ProductCode,
                config.ModuleCode,
                config.ScriptCode,
                config.PluginCode,
                PluginVersion = config.Version,
                MachineCode = machineCode,
                Token = cached?.Token ?? ""
            }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
            using var content = new StringContent(request, Encoding.UTF8, "application/json");
            // Blocks on the async call; the 15-second client timeout surfaces as
            // TaskCanceledException, which the filter below treats like a network failure.
            using var response = Http.PostAsync(config.AuthBaseUrl.TrimEnd('/') + "/api/plugin/auth", content).GetAwaiter().GetResult();
            envelope = JsonSerializer.Deserialize<AuthEnvelope<AuthSession>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), ReadOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Offline(cached, machineCode, cachePath);
        }

        // A reply that parses but refuses, or has no data, fails outright; the cached copy is used
        // only when the server is unreachable, never to override a refusal.
        if (envelope is not { Success: true, Data: { } session })
        {
            return new AuthResult { Message = string.IsNullOrWhiteSpace(envelope?.Message) ? "授权验证未通过。" : envelope!.Message };
        }

        var now = DateTimeOffset.UtcNow.ToString("o");
        // Each cached feature keeps its own offline deadline, taken from the server's full feature
        // list rather than only the granted codes.
        SaveCache(cachePath, new CachedAuth
        {
            Account = session.Account,
            Nickname = session.Nickname,
            Token = session.Token,
            ExpireAt = session.ExpireAt,
            MachineCode = machineCode,
            ServerTimeUtc = ToUtc(session.ServerTime),
            OfflineValidUntilUtc = ToUtc(session.OfflineValidUntil),
            LastVerifiedLocalUtc = now,
            LastSeenLocalUtc = now,
            Features = session.AvailableFeatures
                .Select(feature => new CachedFeature { Code = feature.Code, IsGranted = feature.IsGranted, OfflineValidUntilUtc = ToUtc(feature.OfflineValidUntil) })
                .ToArray()
        });
        return new AuthResult
        {
            Success = true,
            Message = string.IsNullOrWhiteSpace(session.AuthNotice) ? "" : Notice + session.AuthNotice,
            GrantedFeatures = session.GrantedFeatures,
            MemberAccount = session.Account,
            MemberNickname = session.Nickname
        };
    }

    private static AuthResult Offline(CachedAuth? cached, string machineCode, string cachePath)
    {
        var now = DateTimeOffset.UtcNow;
        // The server's clock is carried forward by the local time since the last verification, and
        // a local clock set back before the last run voids the copy, so changing the clock cannot
        // stretch the offline period.
        if (cached != null
            && cached.MachineCode == machineCode
            && Time(cached.LastSeenLocalUtc) <= now
            && Time(cached.ServerTimeUtc) is { } serverTime
            && Time(cached.LastVerifiedLocalUtc) is { } verified
            && Time(cached.OfflineValidUntilUtc) is { } validUntil
            && serverTime + (now - verified) <= validUntil)
        {
            // Example: server time 10:00 recorded at local 09:00, with local now 12:00, gives a
            // server-now of 13:00; the copy passes only if its deadline is 13:00 or later, and
            // each feature must meet its own deadline at that point too.
            var serverNow = serverTime + (now - verified);
            // Recording this run's time makes any later run with the clock set earlier than now
            // fail the LastSeen check.
            cached.LastSeenLocalUtc = now.ToString("o");
            SaveCache(cachePath, cached);
            return new AuthResult
            {
                Success = true,
                Message = Notice + "无法连接会员服务器，离线授权有效至 " + validUntil.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "。",
                GrantedFeatures = cached.Features.Where(feature => feature.IsGranted && Time(feature.OfflineValidUntilUtc) >= serverNow).Select(feature => feature.Code).ToArray(),
                MemberAccount = cached.Account,
                MemberNickname = cached.Nickname
            };
        }

        // Only this path sets ConnectivityFailure, which separates an unreachable server with no
        // usable copy from a refusal by the server.
        return new AuthResult { ConnectivityFailure = true, Message = "无法连接会员服务器，请稍后重试。" };
    }

    private static CachedAuth? ReadCache(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<CachedAuth>(DpapiBox.UnprotectString(File.ReadAllText(path)));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A failed save only loses the offline copy; the run itself goes on.
    /// </summary>
    private static void SaveCache(string path, CachedAuth cache)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, DpapiBox.ProtectString(JsonSerializer.Serialize(cache)));
        }
        catch
        {
        }
    }

    private static DateTimeOffset? Time(string value)
    {
        // AssumeUniversal treats a string without an offset as UTC; an empty or malformed string
        // gives null, which fails every offline check that uses it.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time) ? time : null;
    }

    private static string ToUtc(string value)
    {
        // Normalises to the round-trip "o" format in UTC, or to an empty string when the input
        // doesn't parse.
        return Time(value)?.UtcDateTime.ToString("o") ?? "";
    }
}
