using System.Collections.Generic;

namespace RiskOfInvincible.Combat;

/// <summary>
/// Locally predicted event ids of the last <see cref="Window"/> seconds (at most <see cref="Capacity"/>), so the server's
/// confirmed copy of the same event can be skipped.
/// </summary>
public class NetworkEventHistory<T>
{
    public const float Window = 2f;
    public const int Capacity = 32;
    readonly List<Entry> entries = new();

    public readonly struct Entry
    {
        public Entry(T value, float time) { Value = value; Time = time; }
        public T Value { get; }
        public float Time { get; }
    }

    public IReadOnlyList<Entry> Entries => entries;

    public void Add(T value, float time)
    {
        entries.RemoveAll(entry => time - entry.Time > Window);
        if (entries.Count >= Capacity) entries.RemoveAt(0);
        entries.Add(new Entry(value, time));
    }
}
