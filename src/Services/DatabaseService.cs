/*
 * Stores acquisition sessions, their timestamped current samples and their trigger intervals in a
 * local SQLite file through one lazily opened connection. StartSession inserts a session row and
 * makes it the current session. AppendData and UpsertTriggerEvents then write rows tagged with
 * that id, and EndSession, Dispose or the next StartSession records its end time and sample count.
 * Every public method and property except the constructor takes the _sync lock, so one thread at a
 * time touches the connection and the current-session fields. Read methods load a session's
 * metadata, samples and trigger events by id, turning stored milliseconds back into seconds.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using DC100WinUI3.Models;
using Microsoft.Data.Sqlite;

namespace DC100WinUI3.Services
{
    /// <summary>
    /// SQLite persistence for acquisition sessions, raw samples, and trigger events.
    /// </summary>
    public sealed class DatabaseService : IDisposable
    {
        /// <summary>
        /// Full path of the database file, fixed by the constructor under the user's local
        /// application data folder.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Single shared connection, opened on first use by GetConnection and closed and cleared by
        /// Dispose.
        /// </summary>
        private SqliteConnection? _connection;
        /// <summary>
        /// Guards _connection, _currentSessionId and _sessionSampleCount across every public
        /// member.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Id of the session that new samples and trigger events are written to, or null when no
        /// session is open; AppendData and UpsertTriggerEvents do nothing while it is null.
        /// </summary>
        private string? _currentSessionId;
        /// <summary>
        /// Running count of samples appended to the current session, kept in memory and written to
        /// sample_count only when the session ends, so an open session's row still shows the column
        /// default of 0.
        /// </summary>
        private int _sessionSampleCount;

        [Conditional("DEBUG")]
        private static void Log(string message)
        {
        }

        public DatabaseService()
        {
            // The folder is created before EnsureTables opens the connection, because SQLite can
            // create the database file but not its missing parent directories; CreateDirectory
            // does nothing if the folder exists.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = Path.Combine(localAppData, "DC100WinUI3");
            _dbPath = Path.Combine(dir, "dc100_data.db");
            Directory.CreateDirectory(dir);
            EnsureTables();
        }

        /// <summary>
        /// Returns the cached connection, opening it the first time. Callers hold _sync, except the
        /// constructor, which runs before the instance can be shared.
        /// </summary>
        private SqliteConnection GetConnection()
        {
            if (_connection is null)
            {
                _connection = new SqliteConnection($"Data Source={_dbPath}");
                _connection.Open();
            }
            return _connection;
        }

        private void EnsureTables()
        {
            var connection = GetConnection();
            using (var cmd = connection.CreateCommand())
            {
                // The data and trigger tables refer to sessions only through a session_id column
                // with no foreign key, so DeleteSession removes their rows itself. The composite
                // index matches the WHERE session_id ... ORDER BY relative_time_ms query in
                // LoadSessionData.
                cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS acquisition_sessions (
                session_id TEXT PRIMARY KEY,
                session_name TEXT NOT NULL UNIQUE,
                started_at TEXT NOT NULL,
                ended_at TEXT,
                trigger_mode TEXT,
                threshold_operator TEXT,
                threshold_value REAL,
                lower_limit REAL,
                upper_limit REAL,
                sample_count INTEGER DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS acquisition_data (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                session_id TEXT NOT NULL,
                relative_time_ms INTEGER NOT NULL,
                absolute_time TEXT NOT NULL,
                current_value REAL NOT NULL,
                unit TEXT NOT NULL,
                is_triggered INTEGER DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS idx_acq_data_session_time
                ON acquisition_data(session_id, relative_time_ms);

            CREATE TABLE IF NOT EXISTS trigger_events (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                session_id TEXT NOT NULL,
                start_time_ms INTEGER NOT NULL,
                end_time_ms INTEGER,
                duration_ms INTEGER
            );
            CREATE INDEX IF NOT EXISTS idx_trig_events_session
                ON trigger_events(session_id);
        ";
                cmd.ExecuteNonQuery();
                // The upsert in UpsertTriggerEvents names (session_id, start_time_ms) as its
                // conflict target, so this unique index must exist for that insert to work. Rows
                // that repeat a key, left by a database made before the index, would stop it
                // being created, so only the latest row of each key is kept. It runs as its own
                // command, so a failure here leaves the tables above already created.
                try
                {
                    using var idxCmd = connection.CreateCommand();
                    idxCmd.CommandText = @"
                DELETE FROM trigger_events WHERE id NOT IN
                    (SELECT MAX(id) FROM trigger_events GROUP BY session_id, start_time_ms);
                CREATE UNIQUE INDEX IF NOT EXISTS idx_trig_events_session_start
                    ON trigger_events(session_id, start_time_ms)";
                    idxCmd.ExecuteNonQuery();
                }
                catch (Exception) { /* index already exists or other issue */ }
            }
        }

        public bool HasOpenSession
        {
            // True from StartSession until EndSession, Dispose or a failure-free EndSessionCore
            // clears the id.
            get { lock (_sync) return _currentSessionId is not null; }
        }

        /// <summary>Starts a new session, closing any open session first.</summary>
        public string StartSession(TriggerConfig triggerConfig)
        {
            lock (_sync)
            {
                // A still-open session is closed first, so its end time and sample count are
                // stored before the current id is overwritten.
                if (_currentSessionId is not null)
                    EndSessionCore();

                var sessionId = Guid.NewGuid().ToString("N");
                // The name is the local time as yyyyMMdd_HHmmss, an underscore, then the first
                // eight of the 32 hex digits of the "N"-formatted GUID. The suffix keeps two
                // sessions started in the same second from breaking the UNIQUE constraint on
                // session_name.
                var sessionName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{sessionId[..8]}";

                using var cmd = GetConnection().CreateCommand();
                cmd.CommandText = @"
                INSERT INTO acquisition_sessions (session_id, session_name, started_at,
                    trigger_mode, threshold_operator, threshold_value, lower_limit, upper_limit)
                VALUES (@sid, @sn, @sa, @tm, @to, @tv, @ll, @ul)";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                cmd.Parameters.AddWithValue("@sn", sessionName);
                // The "o" round-trip format writes an ISO 8601 timestamp with the local offset, so
                // ListSessions' text ordering follows time order for timestamps sharing that
                // offset.
                cmd.Parameters.AddWithValue("@sa", DateTime.Now.ToString("o"));
                cmd.Parameters.AddWithValue("@tm", triggerConfig.Mode.ToString());
                cmd.Parameters.AddWithValue("@to", triggerConfig.Operator.ToString());
                cmd.Parameters.AddWithValue("@tv", triggerConfig.Threshold);
                cmd.Parameters.AddWithValue("@ll", triggerConfig.LowerLimitLine);
                cmd.Parameters.AddWithValue("@ul", triggerConfig.UpperLimitLine);
                cmd.ExecuteNonQuery();

                // The current id is set only after the insert succeeds, so if the insert throws,
                // no session stays open.
                _currentSessionId = sessionId;
                _sessionSampleCount = 0;
                return sessionId;
            }
        }

        /// <summary>
        /// Persists a batch of samples within a single transaction.
        /// <paramref name="startTime"/> anchors relative time to absolute timestamps.
        /// </summary>
        public void AppendData(IReadOnlyList<CurrentPoint> points, string unit,
            Func<double, bool> isTriggered, DateTime startTime)
        {
            // All points go in through one transaction, so a batch is written as a whole. Nothing
            // is written when no session is open or the list is empty.
            lock (_sync)
            {
                if (_currentSessionId is null || points.Count == 0)
                    return;

                var connection = GetConnection();
                using var transaction = connection.BeginTransaction();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"
            INSERT INTO acquisition_data (session_id, relative_time_ms, absolute_time, current_value, unit, is_triggered)
            VALUES (@sid, @rt, @at, @cv, @u, @it)";
                // The command and its parameters are prepared once and only their values change
                // per point, so the same insert runs for each sample.
                var pSid = cmd.Parameters.Add("@sid", SqliteType.Text);
                var pRt = cmd.Parameters.Add("@rt", SqliteType.Integer);
                var pAt = cmd.Parameters.Add("@at", SqliteType.Text);
                var pCv = cmd.Parameters.Add("@cv", SqliteType.Real);
                var pUnit = cmd.Parameters.Add("@u", SqliteType.Text);
                var pIt = cmd.Parameters.Add("@it", SqliteType.Integer);
                pSid.Value = _currentSessionId;
                pUnit.Value = unit;

                foreach (var point in points)
                {
                    // Seconds become whole milliseconds by truncation. For example, a Time of
                    // 1.2345 s is stored as 1234, and LoadSessionData later reads it back as 1.234
                    // s.
                    pRt.Value = (int)(point.Time * 1000);
                    // Only the time of day is stored: startTime plus the point's offset, formatted
                    // as hours, minutes, seconds and milliseconds, with no date.
                    pAt.Value = startTime.AddSeconds(point.Time).ToString("HH:mm:ss.fff");
                    pCv.Value = point.Value;
                    // The caller's predicate decides the flag from the sample value alone, stored
                    // as 1 or 0.
                    pIt.Value = isTriggered(point.Value) ? 1 : 0;
                    cmd.ExecuteNonQuery();
                }

                _sessionSampleCount += points.Count;
                transaction.Commit();
            }
        }

        /// <summary>
        /// Inserts completed trigger events and updates the duration of the in-progress event.
        /// </summary>
        public void UpsertTriggerEvents(IReadOnlyList<TriggerEvent> events)
        {
            // Each event is keyed by session and start millisecond. An event first sent while
            // still open is stored with NULL end and duration, and a later call carrying the same
            // start time overwrites those columns through the ON CONFLICT clause.
            lock (_sync)
            {
                if (_currentSessionId is null || events.Count == 0)
                    return;

                var connection = GetConnection();
                using var transaction = connection.BeginTransaction();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"
            INSERT INTO trigger_events (session_id, start_time_ms, end_time_ms, duration_ms)
            VALUES (@sid, @st, @et, @dur)
            ON CONFLICT(session_id, start_time_ms) DO UPDATE SET
                end_time_ms = excluded.end_time_ms,
                duration_ms = excluded.duration_ms";
                var pSid = cmd.Parameters.Add("@sid", SqliteType.Text);
                var pSt = cmd.Parameters.Add("@st", SqliteType.Integer);
                var pEt = cmd.Parameters.Add("@et", SqliteType.Integer);
                var pDur = cmd.Parameters.Add("@dur", SqliteType.Integer);
                pSid.Value = _currentSessionId;

                foreach (var evt in events)
                {
                    // Example: an event from 2.5 s to 4.0 s is stored as start 2500, end 4000 and
                    // duration 1500. The duration is computed from the seconds values before
                    // truncation.
                    pSt.Value = (int)(evt.StartTime * 1000);
                    if (evt.EndTime.HasValue)
                    {
                        pEt.Value = (int)(evt.EndTime.Value * 1000);
                        pDur.Value = (int)((evt.EndTime.Value - evt.StartTime) * 1000);
                    }
                    else
                    {
                        pEt.Value = DBNull.Value;
                        pDur.Value = DBNull.Value;
                    }
                    cmd.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public void EndSession()
        {
            lock (_sync)
                EndSessionCore();
        }

        /// <summary>
        /// Caller must hold _sync. Does nothing when no session is open. The current id is cleared
        /// only after the update runs, so if the update throws, the session stays open.
        /// </summary>
        private void EndSessionCore()
        {
            if (_currentSessionId is null)
                return;

            using var cmd = GetConnection().CreateCommand();
            cmd.CommandText = @"
            UPDATE acquisition_sessions SET ended_at = @ea, sample_count = @sc
            WHERE session_id = @sid";
            cmd.Parameters.AddWithValue("@ea", DateTime.Now.ToString("o"));
            // Writes the in-memory count for this session. Samples are never counted back from
            // acquisition_data.
            cmd.Parameters.AddWithValue("@sc", _sessionSampleCount);
            cmd.Parameters.AddWithValue("@sid", _currentSessionId);
            cmd.ExecuteNonQuery();
            _currentSessionId = null;
        }

        /// <summary>Returns a session's metadata, or null if it does not exist.</summary>
        public SessionInfo? GetSession(string sessionId)
        {
            lock (_sync)
            {
                using var cmd = GetConnection().CreateCommand();
                cmd.CommandText = @"
                SELECT session_id, session_name, started_at, ended_at, sample_count,
                       trigger_mode, threshold_operator, threshold_value, lower_limit, upper_limit
                FROM acquisition_sessions WHERE session_id = @sid";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                using var reader = cmd.ExecuteReader();
                // Only the first row is read. session_id is the primary key, so at most one row
                // can match.
                return reader.Read() ? ReadSession(reader) : null;
            }
        }

        /// <summary>All sessions, newest first.</summary>
        public List<SessionInfo> ListSessions()
        {
            lock (_sync)
            {
                var sessions = new List<SessionInfo>();

                using var cmd = GetConnection().CreateCommand();
                cmd.CommandText = @"
            SELECT session_id, session_name, started_at, ended_at, sample_count,
                   trigger_mode, threshold_operator, threshold_value, lower_limit, upper_limit
            FROM acquisition_sessions ORDER BY started_at DESC";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    sessions.Add(ReadSession(reader));

                return sessions;
            }
        }

        /// <summary>Loads all samples for a session; unit is returned from the first sample.</summary>
        public List<CurrentPoint> LoadSessionData(string sessionId, out string? unit)
        {
            lock (_sync)
            {
                var data = new List<CurrentPoint>();
                unit = null;

                using var cmd = GetConnection().CreateCommand();
                cmd.CommandText = @"
            SELECT relative_time_ms, current_value, unit FROM acquisition_data
            WHERE session_id = @sid ORDER BY relative_time_ms";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Stored milliseconds are turned back into seconds; 1234 becomes 1.234.
                    var t = reader.GetInt32(0) / 1000.0;
                    var v = reader.GetDouble(1);
                    data.Add(new CurrentPoint(t, v));
                    // The unit comes from the first non-null row in time order. For a session with
                    // no samples, the list is empty and unit stays null.
                    if (unit is null && !reader.IsDBNull(2))
                        unit = reader.GetString(2);
                }

                return data;
            }
        }

        /// <summary>Loads all trigger events for a session.</summary>
        public List<TriggerEvent> LoadSessionTriggers(string sessionId)
        {
            lock (_sync)
            {
                var list = new List<TriggerEvent>();

                using var cmd = GetConnection().CreateCommand();
                cmd.CommandText = @"
            SELECT start_time_ms, end_time_ms FROM trigger_events
            WHERE session_id = @sid ORDER BY start_time_ms";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new TriggerEvent
                    {
                        StartTime = reader.GetInt32(0) / 1000.0,
                        EndTime = reader.IsDBNull(1) ? null : reader.GetInt32(1) / 1000.0,
                    });
                }
                return list;
            }
        }

        /// <summary>Deletes a session and all rows that reference it, as one transaction.</summary>
        public void DeleteSession(string sessionId)
        {
            // The child rows go first and the session row last, all in one transaction. An unknown
            // id deletes nothing and raises no error.
            lock (_sync)
            {
                var connection = GetConnection();
                using var transaction = connection.BeginTransaction();
                using var cmd = connection.CreateCommand();
                // The @sid parameter is added once and stays on the command, so the next two
                // statements reuse it after only their text changes.
                cmd.CommandText = "DELETE FROM acquisition_data WHERE session_id = @sid";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM trigger_events WHERE session_id = @sid";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM acquisition_sessions WHERE session_id = @sid";
                cmd.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Column positions must match the SELECT lists in GetSession and ListSessions. NULL
        /// trigger fields become an empty string or 0.0, so a stored NULL threshold and a stored 0
        /// read back the same.
        /// </summary>
        private static SessionInfo ReadSession(SqliteDataReader reader) => new()
        {
            SessionId = reader.GetString(0),
            SessionName = reader.GetString(1),
            StartedAt = reader.GetString(2),
            EndedAt = reader.IsDBNull(3) ? null : reader.GetString(3),
            SampleCount = reader.GetInt32(4),
            TriggerMode = reader.IsDBNull(5) ? "" : reader.GetString(5),
            TriggerOperator = reader.IsDBNull(6) ? "" : reader.GetString(6),
            ThresholdValue = reader.IsDBNull(7) ? 0.0 : reader.GetDouble(7),
            LowerLimit = reader.IsDBNull(8) ? 0.0 : reader.GetDouble(8),
            UpperLimit = reader.IsDBNull(9) ? 0.0 : reader.GetDouble(9),
        };

        public void Dispose()
        {
            lock (_sync)
            {
                // Any open session is ended first, so its end time and sample count are saved
                // before the connection closes.
                EndSessionCore();
                _connection?.Close();
                _connection?.Dispose();
                _connection = null;
            }
        }
    }
}
