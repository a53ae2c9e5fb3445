/*
 * Checks how JobScheduler.IsiCalistirmayaDene gates jobs by key. A job runs at most once per
 * interval, and a call for a key whose job is still running is skipped while other keys still run.
 * A failure is logged with its key and counts as a run, and cancellation reaches the caller
 * without being logged. xUnit makes a new class instance for each test, so the scheduler, the log
 * and the run count start empty every time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuantumUpdateManager.Services;
using Xunit;

namespace QuantumUpdateManager.Tests
{
    public class JobSchedulerTests
    {
        private readonly JobScheduler _scheduler = new JobScheduler();
        private readonly List<string> _log = new List<string>();
        private int _runs;

        /// <summary>
        /// Passes _log.Add as the logger, so every line the scheduler writes ends up in _log for
        /// the asserts.
        /// </summary>
        private Task Run(string key, TimeSpan interval, Func<CancellationToken, Task> job, CancellationToken token = default(CancellationToken))
        {
            return _scheduler.IsiCalistirmayaDene(key, interval, job, _log.Add, token);
        }

        private Task Count(CancellationToken token)
        {
            _runs++;
            return Task.CompletedTask;
        }

        [Fact]
        public async Task Second_call_inside_interval_does_not_run()
        {
            await Run("a", TimeSpan.FromHours(1), Count);
            await Run("a", TimeSpan.FromHours(1), Count);

            Assert.Equal(1, _runs);
        }

        [Fact]
        public async Task Running_job_is_not_started_again_but_other_key_runs()
        {
            var release = new TaskCompletionSource<bool>();
            var first = Run("a", TimeSpan.Zero, ct => release.Task);

            var second = Run("a", TimeSpan.Zero, Count);
            // A call for a key whose job is still pending returns an already finished task at
            // once, without running Count or waiting for the first job.
            Assert.True(second.IsCompleted);
            await Run("b", TimeSpan.Zero, Count);

            release.SetResult(true);
            await first;
            Assert.Equal(1, _runs);
        }

        [Fact]
        public async Task Failing_job_is_logged_with_its_key_and_counts_as_run()
        {
            await Run("update:check", TimeSpan.FromHours(1), ct => throw new InvalidOperationException("bozuk"));
            await Run("update:check", TimeSpan.FromHours(1), Count);

            Assert.Contains(_log, line => line.Contains("Job hatası (update:check): bozuk"));
            // The throwing job counts as a run: the second call inside the one-hour interval is
            // skipped, so _runs stays 0.
            Assert.Equal(0, _runs);
        }

        [Fact]
        public async Task Cancellation_reaches_caller_and_releases_gate()
        {
            var cts = new CancellationTokenSource();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run("a", TimeSpan.Zero, ct =>
            {
                cts.Cancel();
                ct.ThrowIfCancellationRequested();
                return Task.CompletedTask;
            }, cts.Token));

            // With a zero interval, this call runs only if the cancelled call released the key's
            // gate.
            await Run("a", TimeSpan.Zero, Count);
            Assert.Equal(1, _runs);
            Assert.Empty(_log);
        }
    }
}
