/*
 * Checks the trial countdown of the dog service. Each test seeds a trial file in its own temporary
 * path, or leaves it absent, then calls Start and reads CurrentState.
 */
using System.Text.Json;
using DC100WinUI3.Services;

namespace DC100WinUI3.Tests;

public class DogServiceTests
{
    /// <summary>
    /// The folder is not created here, so a missing trial file is the default case.
    /// </summary>
    private static string TrialPath() => Path.Combine(Path.GetTempPath(), "dc100-dog-" + Guid.NewGuid().ToString("N"), "dog_trial.json");

    private static DogState StartWith(string? trialFile)
    {
        var path = TrialPath();
        if (trialFile != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, trialFile);
        }
        var dog = new DogService(path);
        dog.Start();
        return dog.CurrentState;
    }

    /// <summary>
    /// StartedAt is written in UTC, offset back from now by the given number of days.
    /// </summary>
    private static string StartedDaysAgo(int days) => JsonSerializer.Serialize(new { StartedAt = DateTime.UtcNow.AddDays(-days) });

    [Fact]
    public void AFreshStartBeginsTheTrial()
    {
        var path = TrialPath();
        var dog = new DogService(path);
        dog.Start();
        Assert.Equal(new DogState(true, false, "trial", 30), dog.CurrentState);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void TheTrialCountsDownAndLocksWhenItRunsOut()
    {
        // 10 days elapsed leaves 20 of 30. After 31 days the count is 0 and the state locks.
        Assert.Equal(new DogState(true, false, "trial", 20), StartWith(StartedDaysAgo(10)));
        Assert.Equal(new DogState(true, true, "trial", 0), StartWith(StartedDaysAgo(31)));
        // A start date in the future gives 30 days, not more.
        Assert.Equal(new DogState(true, false, "trial", 30), StartWith(StartedDaysAgo(-100)));
    }

    [Fact]
    public void AnUnreadableTrialFileLocks()
    {
        Assert.True(StartWith("not json").IsLocked);
    }
}
