/*
 * Checks a licence key by posting it, with this machine's identifier, as JSON to the licence
 * server, then turns the reply into a LicenseStatus. A success response counts as Valid only if
 * its body contains a marker text. Otherwise the message field of an error body is read, logged
 * with the status code and mapped by MapStatusCode. Any exception is logged and yields Unknown, so
 * callers receive a result rather than an exception.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Cylanex.App;
using Cylanex.Core;

namespace Licensing;

/// <summary>Calls to the licence server: checks a key bound to this device.</summary>
internal static class LicenseClient
{
    public enum LicenseStatus
    {
        Valid, Revoked, Expired, Invalid, Suspended, RateLimited, Forbidden, Unknown, Conflict,
    }

    /// <summary>
    /// Only a Valid result carries a Message, which holds the raw response body. Every other path
    /// leaves it null.
    /// </summary>
    public sealed record LicenseResult(LicenseStatus Status, string? Message = null);

    public static async Task<LicenseResult> ValidateLicenseAsync(string licenseKey)
    {
        try
        {
            // Computes the machine identifier on a thread-pool thread rather than the caller's
            // thread.
            var machineHash = await Task.Run(() => Cylanex.App.App.Current.Machine().Id());
            var body = JsonFieldWriter.ToJson(new[]
            {
                ("licenseKey", licenseKey),
                ("machineHash", machineHash),
            });

            // A timeout after 30 seconds throws, and the catch below turns that into Unknown.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await client.PostAsync(AppInfo.LicenseApiBase + CylanexText.Header(0x30),
                new StringContent(body, Encoding.UTF8, CylanexText.Header(0x22)));
            var payload = await response.Content.ReadAsStringAsync();

            // A 2xx response without the marker text is reported as Unknown, not Valid.
            if (response.IsSuccessStatusCode)
                return payload.Contains(CylanexText.Header(0x34), StringComparison.Ordinal)
                    ? new LicenseResult(LicenseStatus.Valid, payload)
                    : new LicenseResult(LicenseStatus.Unknown, null);

            var message = ServerMessage(payload);
            Diag.Event(CylanexText.Header(0x20), (int)response.StatusCode, message);
            return new LicenseResult(MapStatusCode((int)response.StatusCode, message), null);
        }
        catch (Exception exception)
        {
            Diag.Event(CylanexText.Header(0x33), exception);
            return new LicenseResult(LicenseStatus.Unknown, null);
        }
    }

    /// <summary>
    /// Case order matters. A 409 with the specific message is Conflict, any other non-null message
    /// on 409 is Expired, and (409, null) falls through to Unknown. Likewise (400, null) gives
    /// Unknown, while 429 gives RateLimited whatever the message.
    /// </summary>
    internal static LicenseStatus MapStatusCode(int statusCode, string? message) => (statusCode, message) switch
    {
        (410, _) when message == CylanexText.Header(0x1b) => LicenseStatus.Suspended,
        (404, _) when message == CylanexText.Header(0x16) => LicenseStatus.Revoked,
        (409, _) when message == CylanexText.Header(0x23) => LicenseStatus.Conflict,
        (409, not null) => LicenseStatus.Expired,
        (403, _) when message == CylanexText.Header(0x1c) => LicenseStatus.Forbidden,
        (400 or 422, not null) => LicenseStatus.Invalid,
        (429, _) => LicenseStatus.RateLimited,
        _ => LicenseStatus.Unknown,
    };

    private static string? ServerMessage(string content)
    {
        try
        {
            // Empty bodies and bodies over 512 characters are not parsed. Malformed JSON, or a
            // field that is not a string, throws inside the try and yields null.
            if (content.Length == 0 || content.Length > 512) return null;
            using var document = JsonDocument.Parse(content);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(CylanexText.Header(0x2d), out var element)
                ? element.GetString()
                : null;
        }
        catch { return null; }
    }
}
