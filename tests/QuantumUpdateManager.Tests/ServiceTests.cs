/*
 * Starts and stops Service1 by calling its non-public OnStart and OnStop through reflection. It
 * then reads only the part of today's log file written during the test and checks it for the start
 * and stop lines and for the absence of HATA.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuantumUpdateManager.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void OnStart_then_OnStop_logs_start_and_stop_without_error()
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", $"UpdateManager_{DateTime.Now:yyyy-MM-dd}.log");
            // Records the log's current length so that Substring below skips lines left by earlier
            // runs on the same day.
            var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            var service = new Service1();

            Call(service, "OnStart", new object[] { new string[0] });
            Thread.Sleep(500);
            Call(service, "OnStop");

            var written = File.ReadAllText(log).Substring(before);
            Assert.Contains("QuantumUpdateManager servisi başlatılıyor...", written);
            Assert.Contains("✓ QuantumUpdateManager servisi başlatıldı", written);
            Assert.Contains("✓ QuantumUpdateManager servisi durduruldu", written);
            Assert.DoesNotContain("HATA", written);
        }

        private static void Call(Service1 service, string method, params object[] args)
        {
            // GetMethod returns null if no such non-public instance method exists, and Invoke
            // wraps anything the method throws in a TargetInvocationException.
            typeof(Service1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }
    }
}
