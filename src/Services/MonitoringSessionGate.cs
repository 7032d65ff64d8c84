namespace LiveAIHost.Services;

/// <summary>
/// Menjaga satu siklus monitoring tetap lengkap. Stop aman selama belum ada perintah browser,
/// tetapi setelah perintah keluar kita tunggu hasilnya agar antrer dan log analytics konsisten.
/// </summary>
public sealed class MonitoringSessionGate
{
    private int _isActive;
    private TaskCompletionSource<bool>? _completionSource;

    public bool IsActive => Volatile.Read(ref _isActive) == 1;

    /// <summary>
    /// Returns true only for the caller that changes the flag from 0 to 1.
    /// </summary>
    public bool TryStart()
    {
        // A refused start leaves the running session's completion source, so its waiters still
        // finish on Stop.
        if (Interlocked.CompareExchange(ref _isActive, 1, 0) != 0)
            return false;
        _completionSource = new TaskCompletionSource<bool>();
        return true;
    }

    public void Stop()
    {
        Interlocked.Exchange(ref _isActive, 0);
        // TrySetResult ignores repeats, so calling Stop twice is harmless.
        _completionSource?.TrySetResult(true);
    }

    /// <summary>
    /// Returns at once if TryStart has never been called.
    /// </summary>
    public async Task WaitForCompletionAsync()
    {
        if (_completionSource is not null)
            await _completionSource.Task.ConfigureAwait(false);
    }
}
