/*
 * Hosts the update manager as a Windows service. OnStart creates a Logs folder beside the service
 * binary, points the log helper at it and launches UpdateLoopAsync on the thread pool; OnStop
 * cancels the loop's token and waits for it to finish. _cts and _updateTask are set in OnStart and
 * read in OnStop, and the null checks there let a stop pass even if start never got that far. The
 * loop first waits 30 seconds. It then repeatedly hands a fresh UpdateJobRunner's check to
 * _zamanlayici.IsiCalistirmayaDene and pauses 20 seconds between passes until cancelled.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Helpers = QuantumUpdateManager.Helpers;

namespace QuantumUpdateManager
{
    public partial class Service1 : ServiceBase
    {
        private CancellationTokenSource _cts;
        private Task _updateTask;
        private string _logKlasoru;
        private readonly Services.JobScheduler _zamanlayici = new Services.JobScheduler();

        public Service1()
        {
            InitializeComponent();
            // This replaces the name set in InitializeComponent, and the runner's service
            // discovery excludes this exact name.
            ServiceName = "QuantumUpdateManager";
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                var servisDir = AppDomain.CurrentDomain.BaseDirectory;
                _logKlasoru = Path.Combine(servisDir, "Logs");
                // CreateDirectory does nothing when the folder already exists, so a restart reuses
                // the same Logs folder.
                Directory.CreateDirectory(_logKlasoru);
                
                Helpers.LogHelper.SetLogKlasoru(_logKlasoru);
                Helpers.LogHelper.LogYaz("═══════════════════════════════════════════════════════");
                Helpers.LogHelper.LogYaz("QuantumUpdateManager servisi başlatılıyor...");
                Helpers.LogHelper.LogYaz("Servis dizini: " + servisDir);
                Helpers.LogHelper.LogYaz("Log klasörü: " + _logKlasoru);

                _cts = new CancellationTokenSource();
                // Task.Run lets OnStart return promptly, as the service control manager expects;
                // the lambda reads _cts.Token when the task starts, after _cts has been assigned.
                _updateTask = Task.Run(() => UpdateLoopAsync(_cts.Token));
                
                Helpers.LogHelper.LogYaz("✓ QuantumUpdateManager servisi başlatıldı");
                Helpers.LogHelper.LogYaz("Güncelleme kontrolü 2 dakikada bir yapılacak");
                Helpers.LogHelper.LogYaz("═══════════════════════════════════════════════════════");
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Servis başlatma hatası: " + ex.Message);
                Helpers.LogHelper.LogHata("Stack Trace: " + ex.StackTrace);
                // Rethrowing after logging makes the start fail visibly instead of leaving a
                // service registered as running with no loop.
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                Helpers.LogHelper.LogYaz("═══════════════════════════════════════════════════════");
                Helpers.LogHelper.LogYaz("QuantumUpdateManager servisi durduruluyor...");
                // Cancel wakes the loop out of any delay. Wait then blocks for at most 30 seconds
                // and returns false on timeout, and the stopped message is logged either way.
                _cts?.Cancel();
                _updateTask?.Wait(TimeSpan.FromSeconds(30));
                Helpers.LogHelper.LogYaz("✓ QuantumUpdateManager servisi durduruldu");
                Helpers.LogHelper.LogYaz("═══════════════════════════════════════════════════════");
            }
            catch (Exception ex)
            {
                Helpers.LogHelper.LogHata("Servis durdurma hatası: " + ex.Message);
            }
        }

        private async Task UpdateLoopAsync(CancellationToken token)
        {
            // A 30-second pause before the first pass; a cancellation during it ends the loop
            // without running any check.
            try { await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    Helpers.LogHelper.LogYaz("─────────────────────────────────────────────────────");
                    Helpers.LogHelper.LogYaz("Güncelleme kontrolü başlatılıyor...");
                    
                    // A new runner is built for each pass, but its HttpClient is static, so every
                    // pass shares the same client.
                    var jobRunner = new Services.UpdateJobRunner();
                    // The check runs only through _zamanlayici. It receives the key, the
                    // two-minute span, the check as a delegate that takes its own token, a raw log
                    // callback and the loop's token.
                    await _zamanlayici.IsiCalistirmayaDene(
                        "update:check",
                        TimeSpan.FromMinutes(2),
                        ct => jobRunner.CheckAndUpdateAllServicesAsync(ct),
                        Helpers.LogHelper.LogYazHam,
                        token
                    ).ConfigureAwait(false);

                    Helpers.LogHelper.LogYaz("Güncelleme kontrolü tamamlandı");
                    Helpers.LogHelper.LogYaz("─────────────────────────────────────────────────────");
                }
                catch (OperationCanceledException)
                {
                    // A cancellation that surfaces from the scheduler call ends the loop instead
                    // of being logged as an error.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the loop carries on after the usual pause.
                    Helpers.LogHelper.LogHata("Güncelleme döngüsü hatası: " + ex.Message);
                    Helpers.LogHelper.LogHata("Stack Trace: " + ex.StackTrace);
                }

                try
                {
                    // The 20-second pause is cancellable, so OnStop does not have to wait it out.
                    await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
