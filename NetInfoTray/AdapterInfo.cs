namespace NetInfoTray;

/// <summary>
/// One network adapter as the cards draw it: <see cref="Kind"/> is a short name for its type,
/// <see cref="Current"/> and <see cref="History"/> are bytes per second, oldest first.
/// </summary>
internal sealed record AdapterInfo(
    string Name,
    string Description,
    string Kind,
    bool Connected,
    long SpeedBitsPerSecond,
    IReadOnlyList<string> IPv4Addresses,
    Throughput Current,
    IReadOnlyList<Throughput> History);
