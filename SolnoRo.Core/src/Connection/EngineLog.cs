namespace SolnoRo.Core.Connection;

/// <summary>Журнал движка: последние строки с временем, потокобезопасный и ограниченный.</summary>
public sealed class EngineLog
{
    private const int MaxLines = 500;
    private readonly object _lock = new();
    private readonly Queue<string> _lines = new();

    public event Action<string>? LineAdded;

    public void Add(string line)
    {
        var stamped = $"{DateTime.Now:HH:mm:ss} {line}";
        lock (_lock)
        {
            _lines.Enqueue(stamped);
            while (_lines.Count > MaxLines) _lines.Dequeue();
        }
        try { LineAdded?.Invoke(stamped); } catch { }
    }

    public IReadOnlyList<string> Snapshot()
    {
        lock (_lock) return _lines.ToArray();
    }
}
