/*
 * Runs the database service against a real SQLite file in a temporary data folder made for this
 * run. Sessions are started and ended, samples and trigger events are written, and the results are
 * read back through the service and checked with direct SQL. The static constructor sets
 * XDG_DATA_HOME before any service exists, so the service's database is the same file that Count
 * opens. Rows are only stored while a session is open.
 */
using DC100WinUI3.Models;
using DC100WinUI3.Services;
using Microsoft.Data.Sqlite;

namespace DC100WinUI3.Tests;

public class DatabaseServiceTests
{
    /// <summary>
    /// A Guid in the folder name keeps each run's database apart from earlier runs and from
    /// parallel runs.
    /// </summary>
    private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "dc100-tests-" + Guid.NewGuid().ToString("N"));

    static DatabaseServiceTests()
    {
        // LocalApplicationData is $XDG_DATA_HOME only when that folder exists.
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    private static long Count(string sql, string sessionId)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(DataHome, "DC100WinUI3", "dc100_data.db")}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@sid", sessionId);
        // SQLite returns integers as Int64, so the boxed result can be cast straight to long.
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void SessionRoundTripsAsTheViewModelDrivesIt()
    {
        using var db = new DatabaseService();
        // An earlier session that has already ended gives ListSessions something to order against.
        var older = db.StartSession(new TriggerConfig());
        db.EndSession();

        var trigger = new TriggerConfig { Mode = TriggerMode.Threshold, Operator = ThresholdOperator.LessThan, Threshold = 0.5, LowerLimitLine = 0.2, UpperLimitLine = 2 };
        var id = db.StartSession(trigger);
        Assert.True(db.HasOpenSession);
        var start = new DateTime(2026, 1, 2, 10, 0, 0);
        db.AppendData([new CurrentPoint(0, 1.0), new CurrentPoint(1.5, 0.25), new CurrentPoint(2.5007, 0.75)], "mA", v => v < 0.5, start);
        var evt = new TriggerEvent { StartTime = 1.5 };
        db.UpsertTriggerEvents([evt]);
        evt.EndTime = 2.5;
        db.UpsertTriggerEvents([evt]);
        db.EndSession();
        Assert.False(db.HasOpenSession);

        Assert.Equal(1, Count("SELECT COUNT(*) FROM acquisition_data WHERE session_id = @sid AND is_triggered = 1 AND relative_time_ms = 1500 AND absolute_time = '10:00:01.500'", id));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM trigger_events WHERE session_id = @sid AND end_time_ms = 2500 AND duration_ms = 1000", id));

        var sessions = db.ListSessions();
        // The newer session must be listed before the older one.
        Assert.True(sessions.FindIndex(s => s.SessionId == id) < sessions.FindIndex(s => s.SessionId == older));
        var info = db.GetSession(id)!;
        Assert.True(info.IsComplete);
        Assert.Equal(3, info.SampleCount);
        // The trigger mode and operator come back as enum names, and the limits come back as the
        // numbers that were configured.
        Assert.Equal(("Threshold", "LessThan", 0.5, 0.2, 2.0), (info.TriggerMode, info.TriggerOperator, info.ThresholdValue, info.LowerLimit, info.UpperLimit));

        var points = db.LoadSessionData(id, out var unit);
        Assert.Equal("mA", unit);
        Assert.Equal([new CurrentPoint(0, 1.0), new CurrentPoint(1.5, 0.25), new CurrentPoint(2.5, 0.75)], points);
        var events = Assert.Single(db.LoadSessionTriggers(id));
        Assert.Equal((1.5, (double?)2.5), (events.StartTime, events.EndTime));

        db.DeleteSession(id);
        Assert.Null(db.GetSession(id));
        // Deleting the session also removes its sample and trigger-event rows.
        Assert.Equal(0, Count("SELECT (SELECT COUNT(*) FROM acquisition_data WHERE session_id = @sid) + (SELECT COUNT(*) FROM trigger_events WHERE session_id = @sid)", id));
    }

    [Fact]
    public void NothingIsWrittenWithoutAnOpenSession()
    {
        using var db = new DatabaseService();
        var id = db.StartSession(new TriggerConfig());
        db.EndSession();
        // These writes happen after EndSession, so they must be ignored: nothing loads and the
        // sample count stays 0.
        db.AppendData([new CurrentPoint(0, 1)], "A", _ => false, DateTime.Now);
        db.UpsertTriggerEvents([new TriggerEvent { StartTime = 0 }]);
        Assert.Empty(db.LoadSessionData(id, out _));
        Assert.Empty(db.LoadSessionTriggers(id));
        Assert.Equal(0, db.GetSession(id)!.SampleCount);
    }
}
