namespace WpdConverter.Core.Tests.Helpers;

/// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;, so tests see every report in order.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
