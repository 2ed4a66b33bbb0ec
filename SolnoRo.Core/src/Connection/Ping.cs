namespace SolnoRo.Core.Connection;

/// <summary>TCP-пинг сервера: время установки соединения в миллисекундах (null — недоступен).</summary>
public delegate Task<int?> PingFunc(string host, int port, CancellationToken ct);
