/*
 * Wraps two panel endpoints: a form-encoded login post and an authorized subscription lookup. Both
 * URLs are built from the normalized base URL, and both response bodies go through ReadAsync,
 * which turns a reply that is not JSON into a single readable error.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace XboardVpn.Net;

public sealed class XboardApi
{
    private readonly HttpClient _client;
    private readonly string _baseUrl;

    public XboardApi(HttpClient client, string baseUrl)
    {
        _client = client;
        // Forces a trailing slash, so "host" and "host/" both join to "host/api/v1/...".
        _baseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
    }

    public async Task<ApiResponse<LoginData>?> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
        });
        using var resp = await _client.PostAsync(_baseUrl + "api/v1/passport/auth/login", content, ct);
        return await ReadAsync<LoginData>(resp, ct);
    }

    public async Task<ApiResponse<SubscribeData>?> GetSubscribeAsync(string authData, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "api/v1/user/getSubscribe");
        // The auth data is sent as the raw Authorization header value, and no scheme prefix is
        // added here.
        req.Headers.TryAddWithoutValidation("Authorization", authData);
        using var resp = await _client.SendAsync(req, ct);
        return await ReadAsync<SubscribeData>(resp, ct);
    }

    /// <summary>
    /// The HTTP status is not checked. An error status with a JSON body still deserializes into
    /// ApiResponse, and only a JSON parse failure becomes the message below.
    /// </summary>
    private static async Task<ApiResponse<T>?> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        try { return await resp.Content.ReadFromJsonAsync<ApiResponse<T>>(ct); }
        catch (JsonException)
        {
            // 被网关/防火墙拦截时会回 403 HTML，JSON 解析会异常；
            // 换成直白的提示，避免向用户暴露 System.Text.Json 的内部报错。
            throw new InvalidOperationException("面板返回了非预期内容(可能被网关/防探测页拦截)。请确认面板地址正确，或更换网络后重试。");
        }
    }
}
