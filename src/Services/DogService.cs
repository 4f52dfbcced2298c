using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using DC100WinUI3.Stubs;

namespace DC100WinUI3.Services
{
    /// <summary>
    /// The licence: "superdog" while the dongle is present, else a 30-day trial that starts at the
    /// first run and is recorded in the trial file.
    /// </summary>
    public sealed record DogState(bool IsReady, bool IsLocked, string LicenseMode, int? TrialRemainingDays);

    public sealed class DogService
    {
        private const int TrialDays = 30;
        private const int RecheckMs = 5000;
        private readonly string _trialFilePath;
        private Timer? _timer;

        public DogState CurrentState { get; private set; } = new(false, true, "", null);

        /// <summary>Raised, from the timer's thread, only when the state changes.</summary>
        public event EventHandler<DogState>? StateChanged;

        public DogService(string trialFilePath)
        {
            _trialFilePath = trialFilePath;
        }

        /// <summary>Checks once at once, so CurrentState is ready on return, then keeps rechecking.</summary>
        public void Start()
        {
            Check();
            _timer = new Timer(_ => Check(), null, RecheckMs, RecheckMs);
        }

        private void Check()
        {
            var state = DongleRuntime.IsDonglePresent()
                ? new DogState(true, false, "superdog", null)
                : CheckTrial();
            if (state == CurrentState) return;
            CurrentState = state;
            StateChanged?.Invoke(this, state);
        }

        private DogState CheckTrial()
        {
            int days;
            try
            {
                if (!File.Exists(_trialFilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_trialFilePath)!);
                    File.WriteAllText(_trialFilePath, JsonSerializer.Serialize(new TrialRecord { StartedAt = DateTime.UtcNow }));
                }
                var record = JsonSerializer.Deserialize<TrialRecord>(File.ReadAllText(_trialFilePath))!;
                // A start in the future gives no more than the full trial.
                days = Math.Clamp(TrialDays - (int)(DateTime.UtcNow - record.StartedAt).TotalDays, 0, TrialDays);
            }
            catch (Exception)
            {
                // A trial file that can't be read locks; it never starts a new trial.
                days = 0;
            }
            return new DogState(true, days == 0, "trial", days);
        }

        private sealed class TrialRecord
        {
            public DateTime StartedAt { get; set; }
        }
    }
}
