namespace XboardVpn.Net;

/// <summary>进程内共用的 HttpClient：面板接口、订阅下载与内核的 clash API 都走它。</summary>
public static class Network
{
    public static HttpClient HttpClient { get; } = new();
}
