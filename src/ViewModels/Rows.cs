/*
 * Observable pieces that the window's templates bind to. ObservableObject raises PropertyChanged
 * through Set only when a value changes. RegionSection holds a foldable group of NodeRows, NodeRow
 * carries a node's latency and current mark, ConnectionRow is a fixed entry of the connection
 * list, and ProxyMode selects smart or global routing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace XboardVpn.ViewModels;

public enum ProxyMode { Smart, Global }

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false for an equal value, so callers such as LoggedIn raise their derived
        // properties only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

/// <summary>一个地区：标题（地区名、节点数），点击折叠/展开其下的节点。</summary>
public sealed class RegionSection(string name, List<NodeRow> nodes) : ObservableObject
{
    private bool _isExpanded = true;

    public string Name { get; } = name;
    public List<NodeRow> Nodes { get; } = nodes;
    public string CountText => $"{Nodes.Count} 个节点";

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
}

public sealed class NodeRow(string? groupTag, string tag) : ObservableObject
{
    private string _latency = "";
    private bool _isCurrent;

    /// <summary>所在 selector 的 tag；不在任何 selector 里为 null。</summary>
    public string? GroupTag { get; } = groupTag;
    public string Tag { get; } = tag;

    public string Latency { get => _latency; set => Set(ref _latency, value); }
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }
}

public sealed record ConnectionRow(string Host, string Route, bool IsProxy);
