namespace Airlock.Streaming;

/// <summary>
/// A FIFO queue whose entries expire: an entry older than the age limit (measured by the time
/// the selector reads from it) is dropped whenever the queue is touched.
/// </summary>
public class TimeLimitedQueue<T>
{
    private readonly Queue<T> queue = new();
    private readonly TimeSpan maxAge;
    private readonly Func<T, DateTime> timeOf;

    /// <param name="maxAgeDays">Days an entry is kept.</param>
    /// <param name="timeOf">Reads an entry's insert time.</param>
    public TimeLimitedQueue(int maxAgeDays, Func<T, DateTime> timeOf)
    {
        maxAge = TimeSpan.FromDays(maxAgeDays);
        this.timeOf = timeOf;
    }

    public int Count
    {
        get { lock (queue) { Expire(); return queue.Count; } }
    }

    public void Enqueue(T item)
    {
        lock (queue) { queue.Enqueue(item); Expire(); }
    }

    public T Dequeue()
    {
        lock (queue) { Expire(); return queue.Dequeue(); }
    }

    private void Expire()
    {
        var oldest = DateTime.Now - maxAge;
        while (queue.Count > 0 && timeOf(queue.Peek()) < oldest) queue.Dequeue();
    }
}
