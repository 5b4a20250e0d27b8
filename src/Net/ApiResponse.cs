/*
 * Shapes for System.Text.Json to read panel replies into. ApiResponse holds a reply's message and
 * data; LoginData carries the login token, and SubscribeData the subscription link, counters and
 * expiry, mapped from the JSON names set in the attributes.
 */
using System.Text.Json.Serialization;

namespace XboardVpn.Net;

/// <summary>面板统一的 {"status","message","data"} 外壳；只读调用方用到的字段。</summary>
public sealed class ApiResponse<T>
{
    /// <summary>
    /// Shown to the user by the view model when Data or the field it needs is missing.
    /// </summary>
    public string? Message { get; set; }
    public T? Data { get; set; }
}

public sealed class LoginData
{
    [JsonPropertyName("auth_data")]
    public string? AuthData { get; set; }
}

public sealed class SubscribeData
{
    [JsonPropertyName("subscribe_url")]
    public string? SubscribeUrl { get; set; }

    [JsonPropertyName("u")]
    public long U { get; set; }

    [JsonPropertyName("d")]
    public long D { get; set; }

    [JsonPropertyName("transfer_enable")]
    public long TransferEnable { get; set; }

    /// <summary>Unix 秒；null 表示不过期。</summary>
    [JsonPropertyName("expired_at")]
    public long? ExpiredAt { get; set; }
}
