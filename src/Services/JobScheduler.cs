/*
 * Throttles asynchronous jobs by key. Each call finds or creates the key's state, skips the job if
 * its last start falls within the interval, and otherwise tries to take the key's single-slot gate
 * without waiting. Cancellation reaches the caller, and other failures go only to the log
 * callback.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace QuantumUpdateManager.Services
{
    /// <summary>
    /// Job bazlı son-çalışma zamanını tutup her job'u kendi intervaline göre çalıştırır.
    /// Çalışmakta olan bir job tekrar başlatılmaz.
    /// </summary>
    public class JobScheduler
    {
        private sealed class JobState
        {
            public DateTime? LastStartedUtc { get; set; }
            public SemaphoreSlim Gate { get; } = new SemaphoreSlim(1, 1);
        }

        private readonly ConcurrentDictionary<string, JobState> _jobStates =
            new ConcurrentDictionary<string, JobState>();

        public async Task IsiCalistirmayaDene(
            string jobKey,
            TimeSpan interval,
            Func<CancellationToken, Task> jobFunc,
            Action<string> log,
            CancellationToken token)
        {
            // A blank key or a null job is ignored without any log entry.
            if (string.IsNullOrWhiteSpace(jobKey) || jobFunc == null)
                return;

            var state = _jobStates.GetOrAdd(jobKey, _ => new JobState());
            var now = DateTime.UtcNow;

            // Zaman geçmediyse bu job'u skip et.
            if (state.LastStartedUtc.HasValue)
            {
                var elapsed = now - state.LastStartedUtc.Value;
                if (elapsed < interval)
                    return;
            }

            // A zero timeout returns false at once if another run holds the gate, so an
            // overlapping call is dropped rather than queued.
            if (!await state.Gate.WaitAsync(0, token).ConfigureAwait(false))
                return;

            try
            {
                // The interval counts from the start of a run, and failed runs count too. For
                // example, with a five-minute interval, a run that starts at minute 0 and fails at
                // minute 1 cannot start again before minute 5.
                state.LastStartedUtc = now;
                await jobFunc(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The finally block still releases the gate after this rethrow.
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] - Job hatası ({jobKey}): {ex.Message}");
            }
            finally
            {
                state.Gate.Release();
            }
        }
    }
}
