namespace Airlock.Control;

/// <summary>
/// Which AES67 endpoints hold one of the licensed AES67 seats. Seats go to the pools in order:
/// inputs (by AudioIo id), then outputs (owner id and out-leg index), each in the order given,
/// until the grant runs out.
/// </summary>
public sealed class Aes67SeatMap
{
    private readonly HashSet<string> _rx;
    private readonly HashSet<(int ownerId, int outIdx)> _tx;

    private Aes67SeatMap(HashSet<string> rx, HashSet<(int, int)> tx, int total)
    {
        _rx = rx;
        _tx = tx;
        Total = total;
    }

    /// <summary>Seats in use.</summary>
    public int Used => _rx.Count + _tx.Count;
    /// <summary>Licensed seats.</summary>
    public int Total { get; }
    public bool Unlimited => Total == int.MaxValue;

    public bool RxSeated(string ioId) => _rx.Contains(ioId);

    public bool TxSeated(int ownerId, int outIdx) => _tx.Contains((ownerId, outIdx));

    public static Aes67SeatMap Allocate(IEnumerable<string> inputs, IEnumerable<(int ownerId, int outIdx)> outputs, int grant)
    {
        var left = Math.Max(0, grant);
        var rx = new HashSet<string>();
        foreach (var id in inputs)
        {
            if (left == 0) break;
            if (rx.Add(id)) left--;
        }
        var tx = new HashSet<(int, int)>();
        foreach (var o in outputs)
        {
            if (left == 0) break;
            if (tx.Add(o)) left--;
        }
        return new Aes67SeatMap(rx, tx, Math.Max(0, grant));
    }
}
