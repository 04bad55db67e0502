/*
 * Stores and reads everything the trainer keeps on disk in one local SQLite file: student
 * profiles, training sessions, per-character and per-term progress, prompt results, and seeded
 * practice contacts and conversations. Every public method opens its own short-lived connection
 * through OpenConnection, does its work and disposes it, so the only state shared between calls is
 * the database file and the current-student key in AppMetadata. InitializeDatabase must run before
 * any other call, because it creates the tables and seeds them. Timestamps are written as
 * round-trip ("O") UTC strings and parsed back to UTC on read. Several writes are upserts that
 * depend on the schema's UNIQUE constraints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using AlmeRel.Models;

namespace AlmeRel.Data;

/// <summary>
/// Holds no connection or cache between calls; the database path is its only field, so instances
/// are cheap and calls do not depend on each other except through the stored data.
/// </summary>
internal sealed class DatabaseManager
{
    /// <summary>
    /// Fixed when the instance is created; OpenConnection builds its connection string from this
    /// value on every call.
    /// </summary>
    private readonly string _databasePath = DatabasePaths.DatabaseFile;
    internal string DatabasePath => _databasePath;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script again on an existing file does
    /// nothing and never alters a table that already exists. The UNIQUE pairs on CharacterProgress,
    /// ModeProgress and StudentHamSpeakProgress, and the unique Callsign and Code columns, are the
    /// conflict targets that the upserts and INSERT OR IGNORE seeds below depend on. The ON DELETE
    /// CASCADE clauses only take effect because OpenConnection turns on foreign keys.
    /// </summary>
    private const string SchemaSql =
    @"CREATE TABLE IF NOT EXISTS AppMetadata
(
    Key TEXT PRIMARY KEY,
    Value TEXT
);

CREATE TABLE IF NOT EXISTS OperatorProfiles
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DisplayName TEXT NOT NULL,
    Callsign TEXT,
    CurrentCharacterWpm INTEGER NOT NULL DEFAULT 15,
    CurrentEffectiveWpm REAL NOT NULL DEFAULT 5.0,
    CurrentMode TEXT NOT NULL DEFAULT 'CHARACTERS',
    ResumeState TEXT,
    LastTrainingUtc TEXT,
    IsActive INTEGER NOT NULL DEFAULT 1,
    DateCreatedUtc TEXT NOT NULL,
    DateModifiedUtc TEXT
);

CREATE TABLE IF NOT EXISTS TrainingSessions
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    OperatorProfileId INTEGER NOT NULL,
    Mode TEXT NOT NULL,
    StartedUtc TEXT NOT NULL,
    EndedUtc TEXT,
    CharacterWpm INTEGER NOT NULL DEFAULT 15,
    EffectiveWpm REAL NOT NULL DEFAULT 5.0,
    TotalPrompts INTEGER NOT NULL DEFAULT 0,
    CorrectPrompts INTEGER NOT NULL DEFAULT 0,
    CopyErrors INTEGER NOT NULL DEFAULT 0,
    VoiceErrors INTEGER NOT NULL DEFAULT 0,
    Notes TEXT,
    FOREIGN KEY (OperatorProfileId) REFERENCES OperatorProfiles(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS CharacterProgress
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    OperatorProfileId INTEGER NOT NULL,
    CharacterText TEXT NOT NULL,
    MasteryScore REAL NOT NULL DEFAULT 0,
    Attempts INTEGER NOT NULL DEFAULT 0,
    Correct INTEGER NOT NULL DEFAULT 0,
    ConsecutiveCorrect INTEGER NOT NULL DEFAULT 0,
    IsIntroduced INTEGER NOT NULL DEFAULT 0,
    IsMastered INTEGER NOT NULL DEFAULT 0,
    FirstIntroducedUtc TEXT,
    LastPracticedUtc TEXT,
    FOREIGN KEY (OperatorProfileId) REFERENCES OperatorProfiles(Id) ON DELETE CASCADE,
    UNIQUE(OperatorProfileId, CharacterText)
);

CREATE TABLE IF NOT EXISTS PromptResults
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TrainingSessionId INTEGER NOT NULL,
    PromptType TEXT NOT NULL,
    TargetText TEXT NOT NULL,
    RecognizedText TEXT,
    NormalizedResponse TEXT,
    Outcome TEXT NOT NULL,
    WasRetry INTEGER NOT NULL DEFAULT 0,
    ResponseMilliseconds INTEGER,
    CreatedUtc TEXT NOT NULL,
    FOREIGN KEY (TrainingSessionId) REFERENCES TrainingSessions(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS ModeProgress
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    OperatorProfileId INTEGER NOT NULL,
    Mode TEXT NOT NULL,
    MasteryScore REAL NOT NULL DEFAULT 0,
    SessionsCompleted INTEGER NOT NULL DEFAULT 0,
    LastPracticedUtc TEXT,
    ResumeState TEXT,
    FOREIGN KEY (OperatorProfileId) REFERENCES OperatorProfiles(Id) ON DELETE CASCADE,
    UNIQUE(OperatorProfileId, Mode)
);

CREATE TABLE IF NOT EXISTS HamSpeakDictionary
(
    Term TEXT PRIMARY KEY,
    Category TEXT NOT NULL,
    Meaning TEXT NOT NULL,
    CoachExplanation TEXT NOT NULL,
    TrainingLevel INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS PracticeContacts
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Callsign TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL,
    Qth TEXT NOT NULL,
    Rst TEXT NOT NULL,
    Country TEXT NOT NULL DEFAULT '',
    Rig TEXT NOT NULL DEFAULT '',
    Antenna TEXT NOT NULL DEFAULT '',
    Power TEXT NOT NULL DEFAULT '',
    Weather TEXT NOT NULL DEFAULT '',
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS PracticeQsos
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT NOT NULL UNIQUE,
    Callsign TEXT NOT NULL,
    Name TEXT NOT NULL,
    Qth TEXT NOT NULL,
    Rst TEXT NOT NULL,
    Rig TEXT NOT NULL DEFAULT '',
    Antenna TEXT NOT NULL DEFAULT '',
    Power TEXT NOT NULL DEFAULT '',
    Weather TEXT NOT NULL DEFAULT '',
    Amplifier TEXT NOT NULL DEFAULT '',
    QsoText TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS StudentHamSpeakProgress
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    OperatorProfileId INTEGER NOT NULL,
    Term TEXT NOT NULL,
    Attempts INTEGER NOT NULL DEFAULT 0,
    Correct INTEGER NOT NULL DEFAULT 0,
    ConsecutiveCorrect INTEGER NOT NULL DEFAULT 0,
    LearningState TEXT NOT NULL DEFAULT 'NEW',
    FirstIntroducedUtc TEXT,
    LastPracticedUtc TEXT,
    FOREIGN KEY (OperatorProfileId) REFERENCES OperatorProfiles(Id) ON DELETE CASCADE,
    FOREIGN KEY (Term) REFERENCES HamSpeakDictionary(Term),
    UNIQUE(OperatorProfileId, Term)
);

CREATE INDEX IF NOT EXISTS IX_PracticeContacts_Active
    ON PracticeContacts(IsActive, Callsign);

CREATE INDEX IF NOT EXISTS IX_PracticeQsos_Active
    ON PracticeQsos(IsActive, Code);

CREATE INDEX IF NOT EXISTS IX_HamSpeakProgress_Operator
    ON StudentHamSpeakProgress(OperatorProfileId, LearningState);

CREATE INDEX IF NOT EXISTS IX_TrainingSessions_Operator_Started
    ON TrainingSessions(OperatorProfileId, StartedUtc DESC);
CREATE INDEX IF NOT EXISTS IX_PromptResults_Session
    ON PromptResults(TrainingSessionId);
CREATE INDEX IF NOT EXISTS IX_CharacterProgress_Operator
    ON CharacterProgress(OperatorProfileId);";

    /// <summary>
    /// Runs on every call, not only the first, so the seeding steps are written to repeat without
    /// creating duplicates.
    /// </summary>
    internal void InitializeDatabase()
    {
        // The folder has to exist before SQLite can create the file on the first Open.
        Directory.CreateDirectory(DatabasePaths.DataFolder);

        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SchemaSql;
        // The schema must exist before any seeding step, since each one inserts into these tables.
        command.ExecuteNonQuery();

        // The dictionary step deletes terms that are no longer listed as well as upserting them.
        // The two seed steps that follow only ever add rows that are missing.
        ResetAndSeedCwTrainingDictionary(connection);

        // Practice callsigns bank.
        SeedPracticeContacts(connection);

        // Practice QSO texts.
        SeedWorkMeQsos(connection);
    }

    /// <summary>
    /// Deletes and reloads the term dictionary in one transaction, so a failure partway leaves the
    /// previous dictionary and progress rows in place.
    /// </summary>
    private static void ResetAndSeedCwTrainingDictionary(SqliteConnection connection)
    {
        using SqliteTransaction transaction = connection.BeginTransaction();

        // Progress rows are deleted before dictionary rows. StudentHamSpeakProgress.Term
        // references HamSpeakDictionary with no cascade, so deleting a referenced dictionary row
        // first would fail the foreign key check.
        using (SqliteCommand cleanup = connection.CreateCommand())
        {
            cleanup.Transaction = transaction;
            // GLOB is case-sensitive, so a single uppercase letter or digit survives, and so does
            // every term that is loaded again below. "A", "7" and "QTH" are kept with their
            // students' progress, while "a", the empty string and terms no longer in the
            // dictionary are removed.
            string reloaded = string.Join(", ", AlmeRel.HamRadio.HamSpeakDictionary.Entries.Select((entry, index) => "@Keep" + index));
            cleanup.CommandText =
            $@"DELETE FROM StudentHamSpeakProgress
WHERE NOT (length(Term) = 1 AND Term GLOB '[A-Z0-9]') AND Term NOT IN ({reloaded});

DELETE FROM HamSpeakDictionary
WHERE NOT (length(Term) = 1 AND Term GLOB '[A-Z0-9]') AND Term NOT IN ({reloaded});";
            for (int index = 0; index < AlmeRel.HamRadio.HamSpeakDictionary.Entries.Count; index++)
                cleanup.Parameters.AddWithValue("@Keep" + index, AlmeRel.HamRadio.HamSpeakDictionary.Entries[index].Term);
            cleanup.ExecuteNonQuery();
        }

        // Upserts each entry on the Term key. Single-character terms that already exist keep their
        // row and their students' progress, and only their descriptive columns are refreshed.
        foreach (HamSpeakEntry entry in AlmeRel.HamRadio.HamSpeakDictionary.Entries)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
            @"INSERT INTO HamSpeakDictionary(Term, Category, Meaning, CoachExplanation, TrainingLevel)
VALUES(@Term, @Category, @Meaning, @Explanation, @Level)
ON CONFLICT(Term) DO UPDATE SET
    Category = excluded.Category,
    Meaning = excluded.Meaning,
    CoachExplanation = excluded.CoachExplanation,
    TrainingLevel = excluded.TrainingLevel;";
            command.Parameters.AddWithValue("@Term", entry.Term);
            command.Parameters.AddWithValue("@Category", entry.Category);
            command.Parameters.AddWithValue("@Meaning", entry.Meaning);
            command.Parameters.AddWithValue("@Explanation", entry.CoachExplanation);
            command.Parameters.AddWithValue("@Level", entry.Level);
            command.ExecuteNonQuery();
        }

        // Nothing deleted or written above is visible to other connections until this commit. If
        // an exception occurs before it, disposing the transaction rolls everything back.
        transaction.Commit();
    }

    /// <summary>
    /// Builds 60 contacts by pairing each callsign with attribute arrays of different lengths,
    /// using modulo so that each array wraps around.
    /// </summary>
    private static void SeedPracticeContacts(SqliteConnection connection)
    {
        string[] callsigns =
        {
            "K1CWA","N2MOR","W3RAD","K4KEY","N5QSO","W6CWK","K7DIT","N8RIG","W9ANT","K0DXR",
            "VE1CWO","VE2KEY","VE3MOR","VE4QSO","VE5DIT","VE6RAD","VE7CWK","VE8RIG","VA2ANT","VA3DXR",
            "G1CWA","G2MOR","G3RAD","G4KEY","G5QSO","M0DIT","M1CWK","M3RIG","M5ANT","M7DXR",
            "F1CWA","F2MOR","F3RAD","F4KEY","F5QSO","DL1DIT","DL2CWK","DL3RIG","DL4ANT","DL5DXR",
            "JA1CWA","JA2MOR","JA3RAD","JA4KEY","JA5QSO","VK1DIT","VK2CWK","VK3RIG","VK4ANT","VK5DXR",
            "ZS1CWA","ZS2MOR","ZS3RAD","ZS4KEY","ZS5QSO","8P1DIT","8P2CWK","8P3RIG","8P4ANT","8P5DXR"
        };
        string[] names = { "BOB", "JOHN", "MIKE", "DAVE", "TOM", "JIM", "RON", "PAUL", "SAM", "ED", "ANNA", "MARY", "SUE", "LISA", "JANE", "RAY", "AL", "PETE", "CARL", "IAN" };
        string[] cities = { "BOSTON", "BUFFALO", "DENVER", "DALLAS", "MIAMI", "SEATTLE", "PHOENIX", "CHICAGO", "ATLANTA", "PORTLAND", "HALIFAX", "MONTREAL", "TORONTO", "WINNIPEG", "CALGARY", "VANCOUVER", "LONDON", "GLASGOW", "PARIS", "BERLIN", "TOKYO", "OSAKA", "SYDNEY", "MELBOURNE", "CAPE TOWN", "BRIDGETOWN", "OTTAWA", "QUEBEC CITY", "EDMONTON", "VICTORIA" };
        string[] rsts = { "559", "569", "579", "589", "599" };
        string[] countries = { "USA", "CANADA", "ENGLAND", "FRANCE", "GERMANY", "JAPAN", "AUSTRALIA", "SOUTH AFRICA", "BARBADOS" };
        string[] rigs = { "IC7300", "IC7610", "FTDX10", "TS590", "K3" };
        string[] antennas = { "DIPOLE", "VERTICAL", "YAGI", "HEXBEAM", "LOOP" };
        string[] powers = { "50W", "75W", "100W" };
        string[] weather = { "SUNNY", "CLOUDY", "RAIN", "WINDY", "CLEAR" };

        using SqliteTransaction transaction = connection.BeginTransaction();
        // Trace for index 23: name 23 % 20 = 3 gives "DAVE", city 23 % 30 = 23 gives "MELBOURNE",
        // RST 23 % 5 = 3 gives "589", and country (23 / 7) % 9 = 3 gives "FRANCE". Antenna uses 23
        // / 2 = 11, so 11 % 5 = 1 gives "VERTICAL". Weather uses 23 / 3 = 7, so 7 % 5 = 2 gives
        // "RAIN".
        for (int index = 0; index < callsigns.Length; index++)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT OR IGNORE skips any callsign already present because of its UNIQUE
            // constraint. Rows from an earlier run, including changes made to them, are never
            // overwritten.
            command.CommandText =
            @"INSERT OR IGNORE INTO PracticeContacts
(Callsign, Name, Qth, Rst, Country, Rig, Antenna, Power, Weather, IsActive)
VALUES(@Callsign,@Name,@Qth,@Rst,@Country,@Rig,@Antenna,@Power,@Weather,1);";
            command.Parameters.AddWithValue("@Callsign", callsigns[index]);
            command.Parameters.AddWithValue("@Name", names[index % names.Length]);
            command.Parameters.AddWithValue("@Qth", cities[index % cities.Length]);
            command.Parameters.AddWithValue("@Rst", rsts[index % rsts.Length]);
            // Integer division before the modulo makes consecutive indexes share a value. Seven
            // contacts in a row get the same country, and the last index, 59, reaches country 59 /
            // 7 = 8, the final entry.
            command.Parameters.AddWithValue("@Country", countries[(index / 7) % countries.Length]);
            command.Parameters.AddWithValue("@Rig", rigs[index % rigs.Length]);
            command.Parameters.AddWithValue("@Antenna", antennas[(index / 2) % antennas.Length]);
            command.Parameters.AddWithValue("@Power", powers[index % powers.Length]);
            command.Parameters.AddWithValue("@Weather", weather[(index / 3) % weather.Length]);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Returns one active contact chosen by ORDER BY RANDOM(), or null when no active row remains
    /// after the exclusion is applied.
    /// </summary>
    internal PracticeContact? GetRandomPracticeContact(string? excludeCallsign = null)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"SELECT Id, Callsign, Name, Qth, Rst, Country, Rig, Antenna, Power, Weather
FROM PracticeContacts
WHERE IsActive = 1 AND (@Exclude = '' OR Callsign <> @Exclude)
ORDER BY RANDOM() LIMIT 1;";
        // Callsigns are seeded in uppercase, so the argument is trimmed and uppercased to match.
        // For example, " k1abc " is compared as "K1ABC".
        command.Parameters.AddWithValue("@Exclude", excludeCallsign?.Trim().ToUpperInvariant() ?? string.Empty);
        using SqliteDataReader reader = command.ExecuteReader();
        // Columns are read by position, so the SELECT list order must stay in step with these
        // indexes.
        return reader.Read() ? new() { Id=reader.GetInt64(0),Callsign=reader.GetString(1),Name=reader.GetString(2),Qth=reader.GetString(3),Rst=reader.GetString(4),Country=reader.GetString(5),Rig=reader.GetString(6),Antenna=reader.GetString(7),Power=reader.GetString(8),Weather=reader.GetString(9)} : null;
    }

    /// <summary>
    /// Seeds the fixed practice conversations. Each QsoText keeps the literal {STUDENT} token,
    /// because this method performs no substitution.
    /// </summary>
    private static void SeedWorkMeQsos(SqliteConnection connection)
    {
        (string Code, string Callsign, string Name, string Qth, string Rst, string Rig, string Antenna, string Power, string Weather, string Amp, string QsoText)[] qsos =
        {
            ("WM001","K1CWA","BOB","BOSTON","579","IC7300","DIPOLE","100W","SUNNY","NONE","{STUDENT} DE K1CWA FB OM TNX FER CALL UR RST 579 579 NAME BOB BOB QTH BOSTON RIG IC7300 PWR 100W ANT DIPOLE WX SUNNY HR BAND CONDX VY GUD BEEN HAM 32 YRS TNX FER QSO 73 ES GUD DX {STUDENT} DE K1CWA SK"),
            ("WM002","N2MOR","JOHN","BUFFALO","569","FTDX10","VERTICAL","75W","CLOUDY","NONE","{STUDENT} DE N2MOR GM OM FB SIG HR UR RST 569 NAME JOHN QTH BUFFALO RIG FTDX10 RUNNING 75W TO VERTICAL WX CLOUDY TEMP COOL HR RETIRED ENGINEER ES CW OP 18 YRS TNX FER CALL 73 {STUDENT} DE N2MOR SK"),
            ("WM003","W3RAD","MIKE","DENVER","589","TS590","YAGI","100W","CLEAR","AL811H","{STUDENT} DE W3RAD FB OM UR RST 589 589 NAME MIKE QTH DENVER CO RIG TS590 PWR 100W AMP AL811H ANT YAGI WX CLEAR HR ELEVATION HIGH ES BAND QUIET TODAY TNX FER NICE QSO 73 {STUDENT} DE W3RAD SK"),
            ("WM004","K4KEY","DAVE","MIAMI","599","IC7610","MAGNETIC LOOP","100W","WARM","KPA500","{STUDENT} DE K4KEY VY GUD OM BOOMING IN HR UR RST 599 NAME DAVE QTH MIAMI RIG IC7610 PWR 100W AMP KPA500 ANT MAGNETIC LOOP WX WARM ES SUNNY HR BEEN ON CW SINCE 1978 FB COPY TNX FER QSO 73 {STUDENT} DE K4KEY SK"),
            ("WM005","N5QSO","TOM","DALLAS","559","K3","HEXBEAM","50W","WINDY","NONE","{STUDENT} DE N5QSO TNX OM UR RST 559 WITH SOME QSB NAME TOM QTH DALLAS RIG K3 PWR 50W ANT HEXBEAM WX WINDY HR OPERATING FROM HOME SHACK ES ENJOYING MORNING COFFEE TNX FER CONTACT 73 {STUDENT} DE N5QSO SK"),
            ("WM006","W6CWK","JIM","SEATTLE","579","IC705","EFHW","10W","RAIN","NONE","{STUDENT} DE W6CWK FB OM UR RST 579 NAME JIM QTH SEATTLE RIG IC705 PWR 10W QRP ANT EFHW WX RAIN HR PORTABLE FROM PATIO TODAY BATTERY POWERED ES SIGS FB TNX FER QSO 73 {STUDENT} DE W6CWK SK"),
            ("WM007","K7DIT","RON","PHOENIX","589","FT710","VERTICAL","100W","HOT","ALS600","{STUDENT} DE K7DIT FB OM UR RST 589 NAME RON QTH PHOENIX RIG FT710 PWR 100W AMP ALS600 ANT VERTICAL WX HOT ES DRY HR TEMP 38 C TODAY BAND HAS LIGHT QRM TNX FER CALL 73 {STUDENT} DE K7DIT SK"),
            ("WM008","N8RIG","PAUL","CHICAGO","579","IC7300","DIPOLE","100W","COLD","NONE","{STUDENT} DE N8RIG GM OM UR RST 579 NAME PAUL QTH CHICAGO RIG IC7300 PWR 100W ANT DIPOLE WX COLD HR SNOW LAST NIGHT ES ROADS WHITE BEEN HAM 25 YRS TNX FER FB QSO 73 {STUDENT} DE N8RIG SK"),
            ("WM009","W9ANT","SAM","ATLANTA","599","FTDX101D","YAGI","100W","SUNNY","KPA500","{STUDENT} DE W9ANT FB OM SOLID COPY UR RST 599 NAME SAM QTH ATLANTA RIG FTDX101D PWR 100W AMP KPA500 ANT YAGI WX SUNNY HR JUST FINISHED ANT WORK ES SWR FB TNX FER QSO 73 {STUDENT} DE W9ANT SK"),
            ("WM010","K0DXR","ED","PORTLAND","569","TS890","LOOP","100W","RAIN","NONE","{STUDENT} DE K0DXR TNX FER CALL OM UR RST 569 NAME ED QTH PORTLAND RIG TS890 PWR 100W ANT LOOP WX RAIN HR QRN MODERATE BUT COPY FB ENJOY CW MOST EVENINGS TNX FER CONTACT 73 {STUDENT} DE K0DXR SK"),
            ("WM011","VE1CWO","ANNA","HALIFAX","579","IC7300","DIPOLE","100W","FOGGY","NONE","{STUDENT} DE VE1CWO FB OM UR RST 579 NAME ANNA QTH HALIFAX NS RIG IC7300 PWR 100W ANT DIPOLE WX FOGGY HR NEAR ATLANTIC COAST ES TEMP 12 C BAND QUIET THIS MORNING TNX FER QSO 73 {STUDENT} DE VE1CWO SK"),
            ("WM012","VE2KEY","MARY","MONTREAL","589","FT710","VERTICAL","100W","CLEAR","NONE","{STUDENT} DE VE2KEY BONJOUR OM UR RST 589 NAME MARY QTH MONTREAL QC RIG FT710 PWR 100W ANT VERTICAL WX CLEAR HR BEEN CW OP 12 YRS ES ENJOYING GOOD CONDX TNX FER CALL 73 {STUDENT} DE VE2KEY SK"),
            ("WM013","VE3MOR","PETE","TORONTO","599","IC7610","MAGNETIC LOOP","100W","SUNNY","ACOM1000","{STUDENT} DE VE3MOR FB OM UR RST 599 NAME PETE QTH TORONTO ON RIG IC7610 PWR 100W AMP ACOM1000 ANT MAGNETIC LOOP WX SUNNY HR LOOP TUNED FB TODAY ES NO QRM TNX FER NICE QSO 73 {STUDENT} DE VE3MOR SK"),
            ("WM014","VE4QSO","CARL","WINNIPEG","559","TS590","DIPOLE","75W","COLD","NONE","{STUDENT} DE VE4QSO TNX OM UR RST 559 NAME CARL QTH WINNIPEG MB RIG TS590 PWR 75W ANT DIPOLE WX COLD HR WIND FROM NORTH ES BAND HAS QSB BUT COPY OK TNX FER QSO 73 {STUDENT} DE VE4QSO SK"),
            ("WM015","VE5DIT","IAN","REGINA","579","K3","VERTICAL","50W","WINDY","NONE","{STUDENT} DE VE5DIT FB OM UR RST 579 NAME IAN QTH REGINA SK RIG K3 PWR 50W ANT VERTICAL WX WINDY HR FARM COUNTRY QTH ES LOW NOISE FLOOR TODAY TNX FER CONTACT 73 {STUDENT} DE VE5DIT SK"),
            ("WM016","VE6RAD","RAY","CALGARY","589","IC7300","YAGI","100W","CLEAR","KPA500","{STUDENT} DE VE6RAD VY GUD OM UR RST 589 NAME RAY QTH CALGARY AB RIG IC7300 PWR 100W AMP KPA500 ANT YAGI WX CLEAR HR MOUNTAINS VISIBLE TODAY ES BAND OPEN EAST TNX FER CALL 73 {STUDENT} DE VE6RAD SK"),
            ("WM017","VE7CWK","AL","VANCOUVER","579","FTDX10","EFHW","100W","RAIN","NONE","{STUDENT} DE VE7CWK FB OM UR RST 579 NAME AL QTH VANCOUVER BC RIG FTDX10 PWR 100W ANT EFHW WX RAIN HR COASTAL WX AS USUAL ES SIG STEADY TNX FER QSO 73 {STUDENT} DE VE7CWK SK"),
            ("WM018","G3RAD","JOHN","LONDON","569","IC7610","DIPOLE","100W","CLOUDY","SPE1KFA","{STUDENT} DE G3RAD FB OM UR RST 569 NAME JOHN QTH LONDON RIG IC7610 PWR 100W AMP SPE1KFA ANT DIPOLE WX CLOUDY HR LOCAL TIME EVENING ES BAND NOISY BUT COPY GUD TNX FER QSO 73 {STUDENT} DE G3RAD SK"),
            ("WM019","DL2CWK","HANS","BERLIN","589","TS890","YAGI","100W","CLEAR","NONE","{STUDENT} DE DL2CWK GUD EVENING OM UR RST 589 NAME HANS QTH BERLIN RIG TS890 PWR 100W ANT YAGI WX CLEAR HR BEEN LICENSED 40 YRS ES STILL LOVE CW TNX FER FB CONTACT 73 {STUDENT} DE DL2CWK SK"),
            ("WM020","F3RAD","PIERRE","PARIS","579","FT710","VERTICAL","100W","RAIN","NONE","{STUDENT} DE F3RAD BONSOIR OM UR RST 579 NAME PIERRE QTH PARIS RIG FT710 PWR 100W ANT VERTICAL WX RAIN HR QRN LIGHT ES COPY SOLID TNX FER CALL 73 {STUDENT} DE F3RAD SK"),
            ("WM021","JA2MOR","KEN","OSAKA","559","IC7300","DIPOLE","50W","CLEAR","NONE","{STUDENT} DE JA2MOR FB OM UR RST 559 NAME KEN QTH OSAKA RIG IC7300 PWR 50W ANT DIPOLE WX CLEAR HR PROPAGATION WEAK BUT COPY OK TNX FER DX QSO 73 {STUDENT} DE JA2MOR SK"),
            ("WM022","VK3RIG","BRUCE","MELBOURNE","579","FTDX10","YAGI","100W","WINDY","KPA500","{STUDENT} DE VK3RIG FB DX OM UR RST 579 NAME BRUCE QTH MELBOURNE RIG FTDX10 PWR 100W AMP KPA500 ANT YAGI WX WINDY HR LONG PATH CONDX FB TODAY TNX FER QSO 73 {STUDENT} DE VK3RIG SK"),
            ("WM023","ZS2MOR","DAVID","CAPE TOWN","569","TS590","VERTICAL","100W","SUNNY","NONE","{STUDENT} DE ZS2MOR FB OM UR RST 569 NAME DAVID QTH CAPE TOWN RIG TS590 PWR 100W ANT VERTICAL WX SUNNY HR TEMP 24 C ES OCEAN BREEZE TODAY TNX FER DX CONTACT 73 {STUDENT} DE ZS2MOR SK"),
            ("WM024","8P3RIG","GLENN","BRIDGETOWN","599","IC7610","HEXBEAM","100W","WARM","AL80B","{STUDENT} DE 8P3RIG FB OM UR RST 599 NAME GLENN QTH BRIDGETOWN BARBADOS RIG IC7610 PWR 100W AMP AL80B ANT HEXBEAM WX WARM ES SUNNY HR CARIBBEAN BREEZE ES BAND WIDE OPEN TNX FER QSO 73 {STUDENT} DE 8P3RIG SK")
        };

        using SqliteTransaction tx = connection.BeginTransaction();
        // Like the contact seed, INSERT OR IGNORE on the unique Code leaves existing rows
        // untouched, so running it again adds only codes that are missing.
        foreach (var q in qsos)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText =
            @"INSERT OR IGNORE INTO PracticeQsos
(Code, Callsign, Name, Qth, Rst, Rig, Antenna, Power, Weather, Amplifier, QsoText, IsActive)
VALUES(@Code,@Callsign,@Name,@Qth,@Rst,@Rig,@Antenna,@Power,@Weather,@Amplifier,@QsoText,1);";
            command.Parameters.AddWithValue("@Code", q.Code);
            command.Parameters.AddWithValue("@Callsign", q.Callsign);
            command.Parameters.AddWithValue("@Name", q.Name);
            command.Parameters.AddWithValue("@Qth", q.Qth);
            command.Parameters.AddWithValue("@Rst", q.Rst);
            command.Parameters.AddWithValue("@Rig", q.Rig);
            command.Parameters.AddWithValue("@Antenna", q.Antenna);
            command.Parameters.AddWithValue("@Power", q.Power);
            command.Parameters.AddWithValue("@Weather", q.Weather);
            // The tuple element Amp is stored in the Amplifier column. Conversations with no
            // amplifier store the text "NONE", not an empty string or NULL.
            command.Parameters.AddWithValue("@Amplifier", q.Amp);
            command.Parameters.AddWithValue("@QsoText", q.QsoText);
            command.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Works like GetRandomPracticeContact, but the exclusion key is the conversation code rather
    /// than the callsign.
    /// </summary>
    internal PracticeQso? GetRandomPracticeQso(string? excludeCode = null)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"SELECT Id, Code, Callsign, Name, Qth, Rst, Rig, Antenna, Power, Weather, Amplifier, QsoText
FROM PracticeQsos
WHERE IsActive = 1 AND (@Exclude = '' OR Code <> @Exclude)
ORDER BY RANDOM() LIMIT 1;";
        // The code is trimmed and uppercased to match the seeded codes. A null or blank argument
        // becomes the empty string, which turns the filter off.
        command.Parameters.AddWithValue("@Exclude", excludeCode?.Trim().ToUpperInvariant() ?? string.Empty);

        using SqliteDataReader reader = command.ExecuteReader();
        // Positional reads, so the twelve SELECT columns must stay in this order.
        return reader.Read() ? new() { Id = reader.GetInt64(0), Code = reader.GetString(1), Callsign = reader.GetString(2), Name = reader.GetString(3), Qth = reader.GetString(4), Rst = reader.GetString(5), Rig = reader.GetString(6), Antenna = reader.GetString(7), Power = reader.GetString(8), Weather = reader.GetString(9), Amplifier = reader.GetString(10), QsoText = reader.GetString(11) } : null;
    }

    /// <summary>
    /// Never returns null. A term with no stored row comes back as a fresh object carrying only the
    /// normalized Term, with the other properties at their model defaults.
    /// </summary>
    internal HamSpeakProgress GetHamSpeakProgress(long operatorProfileId, string term)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"SELECT Term, Attempts, Correct, ConsecutiveCorrect, LearningState
FROM StudentHamSpeakProgress
WHERE OperatorProfileId = @OperatorId AND Term = @Term LIMIT 1;";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        // Lookup uses the same trim-and-uppercase form that RecordHamSpeakResult writes, so " qth"
        // and "QTH" find the same row.
        command.Parameters.AddWithValue("@Term", term.Trim().ToUpperInvariant());
        using SqliteDataReader reader = command.ExecuteReader();

        return reader.Read()
            ? new()
            {
                Term = reader.GetString(0),
                Attempts = reader.GetInt32(1),
                Correct = reader.GetInt32(2),
                ConsecutiveCorrect = reader.GetInt32(3),
                LearningState = reader.GetString(4)
            }
            : new() { Term = term.Trim().ToUpperInvariant() };
    }

    /// <summary>
    /// Returns all HamSpeak progress records for an operator,
    /// most recently practiced first.
    /// </summary>
    internal List<HamSpeakProgress> GetHamSpeakProgressForOperator(long operatorProfileId)
    {
        // The list stays empty when the student has no term progress.
        var items = new List<HamSpeakProgress>();
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Round-trip UTC strings have a fixed layout, so sorting the text orders rows by time. In
        // SQLite, NULL LastPracticedUtc values sort last under DESC.
        command.CommandText = @"SELECT Term, Attempts, Correct, ConsecutiveCorrect, LearningState
FROM StudentHamSpeakProgress
WHERE OperatorProfileId = @OperatorId
ORDER BY LastPracticedUtc DESC;";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new HamSpeakProgress
            {
                Term = reader.GetString(0),
                Attempts = reader.GetInt32(1),
                Correct = reader.GetInt32(2),
                ConsecutiveCorrect = reader.GetInt32(3),
                LearningState = reader.GetString(4)
            });
        }
        return items;
    }

    /// <summary>
    /// Reads the stored counters, applies one answer, classifies the result and upserts it,
    /// returning the same values it wrote. The read and the write use separate connections, and the
    /// method adds one attempt on top of whatever the read returned.
    /// </summary>
    internal HamSpeakProgress RecordHamSpeakResult(long operatorProfileId, string term, bool correct)
    {
        string cleanTerm = term.Trim().ToUpperInvariant();
        HamSpeakProgress current = GetHamSpeakProgress(operatorProfileId, cleanTerm);
        int attempts = current.Attempts + 1;
        int correctCount = current.Correct + (correct ? 1 : 0);
        // A wrong answer resets the streak to zero. A right answer extends the stored streak by
        // one.
        int streak = correct ? current.ConsecutiveCorrect + 1 : 0;
        // attempts is at least 1 at this point, so the division never divides by zero.
        double accuracy = correctCount * 100.0 / attempts;
        // The first attempt is always INTRODUCED, whatever the answer. Later attempts need both a
        // streak and an accuracy. Trace: 9 attempts with 8 correct and a streak of 4, followed by
        // a correct answer, gives 10 attempts, 9 correct, a streak of 5 and 90.0% accuracy, which
        // is MASTERED. A wrong answer in the same position gives a streak of 0 and LEARNING.
        string state = attempts switch
        {
            0 => "NEW",
            1 => "INTRODUCED",
            _ when streak >= 5 && accuracy >= 90.0 => "MASTERED",
            _ when streak >= 3 && accuracy >= 80.0 => "PROFICIENT",
            _ => "LEARNING"
        };

        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // FirstIntroducedUtc is set only by the insert and is left out of the update list, so it
        // keeps the time of the first recorded attempt. With foreign keys on, the term must
        // already exist in HamSpeakDictionary or the insert fails.
        command.CommandText =
        @"INSERT INTO StudentHamSpeakProgress
(OperatorProfileId, Term, Attempts, Correct, ConsecutiveCorrect, LearningState, FirstIntroducedUtc, LastPracticedUtc)
VALUES(@OperatorId, @Term, @Attempts, @Correct, @Streak, @State, @Now, @Now)
ON CONFLICT(OperatorProfileId, Term) DO UPDATE SET
    Attempts = excluded.Attempts, Correct = excluded.Correct,
    ConsecutiveCorrect = excluded.ConsecutiveCorrect, LearningState = excluded.LearningState,
    LastPracticedUtc = excluded.LastPracticedUtc;";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        command.Parameters.AddWithValue("@Term", cleanTerm);
        command.Parameters.AddWithValue("@Attempts", attempts);
        command.Parameters.AddWithValue("@Correct", correctCount);
        command.Parameters.AddWithValue("@Streak", streak);
        command.Parameters.AddWithValue("@State", state);
        command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();

        return new() { Term = cleanTerm, Attempts = attempts, Correct = correctCount, ConsecutiveCorrect = streak, LearningState = state };
    }

    /// <summary>
    /// Inserts the profile and returns its new Id. last_insert_rowid runs in the same command on
    /// the same connection, so it reports this insert's row.
    /// </summary>
    internal long AddOperatorProfile(OperatorProfile profile)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            @"INSERT INTO OperatorProfiles
(DisplayName, Callsign, CurrentCharacterWpm, CurrentEffectiveWpm,
 CurrentMode, ResumeState, LastTrainingUtc, IsActive, DateCreatedUtc)
VALUES
(@Name, @Callsign, @CharWpm, @EffectiveWpm, @Mode, @ResumeState,
 @LastTrainingUtc, @IsActive, @CreatedUtc);
SELECT last_insert_rowid();";

        command.Parameters.AddWithValue("@Name", profile.DisplayName.Trim());
        // Callsigns are stored trimmed and uppercased. The display name is only trimmed, so its
        // case is kept.
        command.Parameters.AddWithValue("@Callsign", profile.Callsign.Trim().ToUpperInvariant());
        command.Parameters.AddWithValue("@CharWpm", profile.CurrentCharacterWpm);
        command.Parameters.AddWithValue("@EffectiveWpm", profile.CurrentEffectiveWpm);
        command.Parameters.AddWithValue("@Mode", profile.CurrentMode.Trim());
        // A null resume state is stored as an empty string, not NULL. A null LastTrainingUtc is
        // stored as NULL.
        command.Parameters.AddWithValue("@ResumeState", profile.ResumeState ?? string.Empty);
        command.Parameters.AddWithValue("@LastTrainingUtc", profile.LastTrainingUtc?.ToString("O") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@IsActive", profile.IsActive ? 1 : 0);
        // DateCreatedUtc always takes the current time rather than any value on the profile.
        // DateModifiedUtc stays NULL until a later update sets it.
        command.Parameters.AddWithValue("@CreatedUtc", DateTime.UtcNow.ToString("O"));

        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns only active profiles, sorted by display name without regard to case. The list is
    /// empty when there are none.
    /// </summary>
    internal List<OperatorProfile> GetOperatorProfiles()
    {
        var profiles = new List<OperatorProfile>();
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"SELECT Id, DisplayName, Callsign, CurrentCharacterWpm, CurrentEffectiveWpm,
       CurrentMode, ResumeState, LastTrainingUtc, IsActive
FROM OperatorProfiles
WHERE IsActive = 1
ORDER BY DisplayName COLLATE NOCASE;";

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
            profiles.Add(ReadOperator(reader));

        return profiles;
    }

    /// <summary>
    /// Does not filter on IsActive, so a deactivated profile is still returned. The callers below
    /// check IsActive themselves.
    /// </summary>
    internal OperatorProfile? GetOperatorProfile(long id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"SELECT Id, DisplayName, Callsign, CurrentCharacterWpm, CurrentEffectiveWpm,
       CurrentMode, ResumeState, LastTrainingUtc, IsActive
FROM OperatorProfiles WHERE Id = @Id LIMIT 1;";
        command.Parameters.AddWithValue("@Id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadOperator(reader) : null;
    }

    /// <summary>
    /// Uses the stored current-student Id when it points to an existing active profile. Otherwise
    /// it falls back to the alphabetically first active profile and saves that choice.
    /// </summary>
    internal OperatorProfile? GetCurrentOperatorProfile()
    {
        // A missing key, or a value that is not a number, fails TryParse and goes straight to the
        // fallback.
        if (long.TryParse(GetMetadata("CurrentOperatorId"), out long id))
        {
            OperatorProfile? profile = GetOperatorProfile(id);
            if (profile is not null && profile.IsActive) return profile;
        }

        // When no active profile exists, this returns null and leaves the stored key as it was.
        OperatorProfile? first = GetOperatorProfiles().FirstOrDefault();
        if (first is not null) SetCurrentOperator(first.Id);
        return first;
    }

    /// <summary>
    /// Throws InvalidOperationException for an unknown or inactive Id, so the stored key is only
    /// ever set to a profile that was active at the time.
    /// </summary>
    internal void SetCurrentOperator(long operatorProfileId)
    {
        OperatorProfile? profile = GetOperatorProfile(operatorProfileId);
        if (profile is null || !profile.IsActive)
            throw new InvalidOperationException("The selected student profile is not available.");

        SetMetadata("CurrentOperatorId", operatorProfileId.ToString());
    }

    /// <summary>
    /// Returns null both when the key is absent and when its Value is NULL.
    /// </summary>
    internal string? GetMetadata(string key)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"SELECT Value FROM AppMetadata WHERE Key = @Key LIMIT 1;";
        command.Parameters.AddWithValue("@Key", key);
        object? value = command.ExecuteScalar();
        return value is null or DBNull ? null : Convert.ToString(value);
    }

    /// <summary>
    /// Upserts on the Key primary key, so setting a key again replaces its value instead of adding
    /// a row.
    /// </summary>
    internal void SetMetadata(string key, string value)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"INSERT INTO AppMetadata(Key, Value) VALUES(@Key, @Value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
        command.Parameters.AddWithValue("@Key", key);
        command.Parameters.AddWithValue("@Value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a session row and stamps the profile's last-training time and mode. A transaction
    /// keeps the two writes together. EndedUtc and the counters stay at their schema defaults until
    /// CompleteTrainingSession updates them.
    /// </summary>
    internal long StartTrainingSession(long operatorProfileId, string mode, int characterWpm, double effectiveWpm)
    {
        // One timestamp is captured so that the session's StartedUtc and the profile's
        // LastTrainingUtc are identical.
        DateTime now = DateTime.UtcNow;
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();

        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
        @"INSERT INTO TrainingSessions
(OperatorProfileId, Mode, StartedUtc, CharacterWpm, EffectiveWpm)
VALUES (@OperatorId, @Mode, @StartedUtc, @CharWpm, @EffectiveWpm);
SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        command.Parameters.AddWithValue("@Mode", mode.Trim());
        command.Parameters.AddWithValue("@StartedUtc", now.ToString("O"));
        command.Parameters.AddWithValue("@CharWpm", characterWpm);
        command.Parameters.AddWithValue("@EffectiveWpm", effectiveWpm);

        // The new Id is read inside the transaction, before the profile update, and the caller
        // needs it for SavePromptResult and CompleteTrainingSession.
        long sessionId = Convert.ToInt64(command.ExecuteScalar());

        using SqliteCommand update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText =
        @"UPDATE OperatorProfiles
SET LastTrainingUtc = @Now, CurrentMode = @Mode, DateModifiedUtc = @Now
WHERE Id = @OperatorId;";
        update.Parameters.AddWithValue("@Now", now.ToString("O"));
        update.Parameters.AddWithValue("@Mode", mode.Trim());
        update.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        update.ExecuteNonQuery();

        // If the profile update throws, the commit never runs, and disposing the transaction also
        // discards the inserted session.
        transaction.Commit();
        return sessionId;
    }

    /// <summary>
    /// Writes an already finished session in one insert, with a fixed mode text, no voice errors,
    /// and the fail count stored as CopyErrors.
    /// </summary>
    internal void RecordCallsignPracticeSession(long operatorProfileId,
        DateTime startedUtc, DateTime endedUtc, int characterWpm, double effectiveWpm,
        int attempts, int correct, int fails)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"INSERT INTO TrainingSessions
(OperatorProfileId, Mode, StartedUtc, EndedUtc, CharacterWpm, EffectiveWpm,
 TotalPrompts, CorrectPrompts, CopyErrors, VoiceErrors, Notes)
VALUES
(@OperatorId, 'CALLSIGN PRACTICE', @StartedUtc, @EndedUtc, @CharWpm, @EffectiveWpm,
 @Attempts, @Correct, @Fails, 0, @Notes);";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        command.Parameters.AddWithValue("@StartedUtc", startedUtc.ToString("O"));
        command.Parameters.AddWithValue("@EndedUtc", endedUtc.ToString("O"));
        command.Parameters.AddWithValue("@CharWpm", characterWpm);
        command.Parameters.AddWithValue("@EffectiveWpm", effectiveWpm);
        command.Parameters.AddWithValue("@Attempts", attempts);
        command.Parameters.AddWithValue("@Correct", correct);
        command.Parameters.AddWithValue("@Fails", fails);
        // For attempts 12, correct 9 and fails 3, the note reads "CALLSIGN PRACTICE — attempts 12,
        // correct 9, failed after 3 tries 3."
        command.Parameters.AddWithValue("@Notes", $"CALLSIGN PRACTICE — attempts {attempts}, correct {correct}, failed after 3 tries {fails}.");
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites the end time, speeds and all counters of the session with session.Id. If no row
    /// has that Id, the UPDATE changes nothing and raises no error.
    /// </summary>
    internal void CompleteTrainingSession(TrainingSessionRecord session)
    {
        // A record without an end time is closed at the current UTC time.
        DateTime ended = session.EndedUtc ?? DateTime.UtcNow;
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"UPDATE TrainingSessions SET
    EndedUtc = @EndedUtc,
    CharacterWpm = @CharWpm,
    EffectiveWpm = @EffectiveWpm,
    TotalPrompts = @Total,
    CorrectPrompts = @Correct,
    CopyErrors = @CopyErrors,
    VoiceErrors = @VoiceErrors,
    Notes = @Notes
WHERE Id = @Id;";

        command.Parameters.AddWithValue("@EndedUtc", ended.ToString("O"));
        command.Parameters.AddWithValue("@CharWpm", session.CharacterWpm);
        command.Parameters.AddWithValue("@EffectiveWpm", session.EffectiveWpm);
        command.Parameters.AddWithValue("@Total", session.TotalPrompts);
        command.Parameters.AddWithValue("@Correct", session.CorrectPrompts);
        command.Parameters.AddWithValue("@CopyErrors", session.CopyErrors);
        command.Parameters.AddWithValue("@VoiceErrors", session.VoiceErrors);
        command.Parameters.AddWithValue("@Notes", session.Notes ?? string.Empty);
        command.Parameters.AddWithValue("@Id", session.Id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the profile does not exist, when it has never trained, or when the stored
    /// text does not parse.
    /// </summary>
    internal TimeSpan? GetTimeSinceLastTraining(long operatorProfileId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"SELECT LastTrainingUtc FROM OperatorProfiles WHERE Id = @Id;";
        command.Parameters.AddWithValue("@Id", operatorProfileId);

        object? value = command.ExecuteScalar();
        if (value is null or DBNull || !DateTime.TryParse(Convert.ToString(value), out DateTime last))
            return null;

        // Parsing a round-trip string ending in Z yields local time, and ToUniversalTime converts
        // it back before the subtraction. The result can be negative if the stored time is later
        // than the clock.
        return DateTime.UtcNow - last.ToUniversalTime();
    }

    /// <summary>
    /// Builds the dashboard from three queries on one connection: totals over all sessions, the
    /// most recent session, and per-character counts.
    /// </summary>
    internal StudentDashboardSummary GetStudentDashboardSummary(long operatorProfileId)
    {
        var summary = new StudentDashboardSummary();
        using SqliteConnection connection = OpenConnection();

        using (SqliteCommand command = connection.CreateCommand())
        {
            // Only sessions with an EndedUtc count as completed, but the prompt sums include
            // unfinished sessions too. An aggregate query always returns one row, and COALESCE
            // turns the NULL sums of a student with no sessions into 0.
            command.CommandText =
            @"SELECT
    COUNT(CASE WHEN EndedUtc IS NOT NULL THEN 1 END),
    COALESCE(SUM(TotalPrompts), 0),
    COALESCE(SUM(CorrectPrompts), 0)
FROM TrainingSessions
WHERE OperatorProfileId = @OperatorId;";
            command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
            using SqliteDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                summary.SessionsCompleted = reader.GetInt32(0);
                summary.TotalPrompts = reader.GetInt32(1);
                summary.CorrectPrompts = reader.GetInt32(2);
            }
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            // The latest session is chosen by start time whether or not it has ended, so LastMode
            // can be the mode of a session that is still open.
            command.CommandText =
            @"SELECT Mode, StartedUtc
FROM TrainingSessions
WHERE OperatorProfileId = @OperatorId
ORDER BY StartedUtc DESC LIMIT 1;";
            command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
            using SqliteDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                summary.LastMode = reader.GetString(0);
                // If the start text does not parse, LastTrainingUtc keeps its default while
                // LastMode is still set.
                if (DateTime.TryParse(reader.GetString(1), out DateTime started))
                    summary.LastTrainingUtc = started.ToUniversalTime();
            }
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText =
            @"SELECT CharacterText, Attempts, Correct, IsIntroduced, IsMastered
FROM CharacterProgress
WHERE OperatorProfileId = @OperatorId
ORDER BY CharacterText;";
            command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string character = reader.GetString(0);
                int attempts = reader.GetInt32(1);
                int correct = reader.GetInt32(2);
                bool introduced = reader.GetInt32(3) != 0;
                bool mastered = reader.GetInt32(4) != 0;

                if (introduced) summary.IntroducedCharacters++;
                if (mastered) summary.MasteredCharacters++;

                // With no attempts, accuracy counts as 100%, which avoids dividing by zero and
                // keeps untried characters off the weak list.
                double accuracy = attempts > 0 ? correct * 100.0 / attempts : 100.0;
                // A character is weak only when it is not mastered, has at least two attempts and
                // is below 85%. For example, 5 of 7 correct is 71.4% and is weak. A single miss is
                // not weak because there are too few attempts, and 6 of 7 correct (85.7%) is not
                // weak.
                if (!mastered && attempts >= 2 && accuracy < 85.0)
                    summary.WeakCharacters.Add(character);
            }
        }

        return summary;
    }

    /// <summary>
    /// Returns the newest sessions first, open ones included, with each timestamp converted back to
    /// UTC.
    /// </summary>
    internal List<TrainingSessionRecord> GetTrainingHistory(long operatorProfileId, int limit = 250)
    {
        var items = new List<TrainingSessionRecord>();
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            @"SELECT Id, OperatorProfileId, Mode, StartedUtc, EndedUtc,
       CharacterWpm, EffectiveWpm, TotalPrompts, CorrectPrompts,
       CopyErrors, VoiceErrors, COALESCE(Notes, '')
FROM TrainingSessions
WHERE OperatorProfileId = @OperatorId
ORDER BY StartedUtc DESC
LIMIT @Limit;";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        // The limit is forced into the range 1 to 1000, so 0 becomes 1 and 5000 becomes 1000.
        command.Parameters.AddWithValue("@Limit", Math.Clamp(limit, 1, 1000));

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new TrainingSessionRecord
            {
                Id = reader.GetInt64(0),
                OperatorProfileId = reader.GetInt64(1),
                Mode = reader.GetString(2),
                StartedUtc = DateTime.Parse(reader.GetString(3)).ToUniversalTime(),
                EndedUtc = reader.IsDBNull(4) ? null : DateTime.Parse(reader.GetString(4)).ToUniversalTime(),
                CharacterWpm = reader.GetInt32(5),
                EffectiveWpm = reader.GetDouble(6),
                TotalPrompts = reader.GetInt32(7),
                CorrectPrompts = reader.GetInt32(8),
                CopyErrors = reader.GetInt32(9),
                VoiceErrors = reader.GetInt32(10),
                Notes = reader.GetString(11)
            });
        }
        return items;
    }

    /// <summary>
    /// Returns every stored character row for the student in character order. Characters never
    /// saved have no entry here.
    /// </summary>
    internal List<CharacterLearningProgress> GetAllCharacterProgress(long operatorProfileId)
    {
        var items = new List<CharacterLearningProgress>();
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            @"SELECT CharacterText, MasteryScore, Attempts, Correct, ConsecutiveCorrect,
       IsIntroduced, IsMastered, LastPracticedUtc
FROM CharacterProgress
WHERE OperatorProfileId = @OperatorId
ORDER BY CharacterText;";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            DateTime? last = null;
            // A NULL or unparsable LastPracticedUtc becomes null instead of throwing.
            if (!reader.IsDBNull(7) && DateTime.TryParse(reader.GetString(7), out DateTime parsed))
                last = parsed.ToUniversalTime();

            items.Add(new CharacterLearningProgress
            {
                CharacterText = reader.GetString(0),
                MasteryScore = reader.GetDouble(1),
                Attempts = reader.GetInt32(2),
                Correct = reader.GetInt32(3),
                ConsecutiveCorrect = reader.GetInt32(4),
                IsIntroduced = reader.GetInt32(5) != 0,
                IsMastered = reader.GetInt32(6) != 0,
                LastPracticedUtc = last
            });
        }
        return items;
    }

    /// <summary>
    /// Inserts a finished session with a caller-chosen mode in one step. VoiceErrors is always 0.
    /// </summary>
    internal void RecordIsolatedPracticeSession(long operatorProfileId, string mode,
        DateTime startedUtc, DateTime endedUtc, int characterWpm, double effectiveWpm,
        int totalPrompts, int correctPrompts, int copyErrors, string notes)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            @"INSERT INTO TrainingSessions
(OperatorProfileId, Mode, StartedUtc, EndedUtc, CharacterWpm, EffectiveWpm,
 TotalPrompts, CorrectPrompts, CopyErrors, VoiceErrors, Notes)
VALUES
(@OperatorId, @Mode, @StartedUtc, @EndedUtc, @CharWpm, @EffectiveWpm,
 @Total, @Correct, @CopyErrors, 0, @Notes);";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        command.Parameters.AddWithValue("@Mode", mode.Trim());
        command.Parameters.AddWithValue("@StartedUtc", startedUtc.ToString("O"));
        command.Parameters.AddWithValue("@EndedUtc", endedUtc.ToString("O"));
        command.Parameters.AddWithValue("@CharWpm", characterWpm);
        command.Parameters.AddWithValue("@EffectiveWpm", effectiveWpm);
        // Negative counts are raised to 0 before storage, so -3 is stored as 0. Values that are
        // already zero or positive pass through unchanged.
        command.Parameters.AddWithValue("@Total", Math.Max(0, totalPrompts));
        command.Parameters.AddWithValue("@Correct", Math.Max(0, correctPrompts));
        command.Parameters.AddWithValue("@CopyErrors", Math.Max(0, copyErrors));
        command.Parameters.AddWithValue("@Notes", notes ?? string.Empty);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Never returns null. A character with no row comes back with only its normalized text set.
    /// LastPracticedUtc is not read here.
    /// </summary>
    internal CharacterLearningProgress GetCharacterProgress(long operatorProfileId, string character)
    {
        string cleanCharacter = character.Trim().ToUpperInvariant();
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"SELECT CharacterText, MasteryScore, Attempts, Correct, ConsecutiveCorrect, IsIntroduced, IsMastered
FROM CharacterProgress
WHERE OperatorProfileId = @OperatorId AND CharacterText = @Character LIMIT 1;";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        command.Parameters.AddWithValue("@Character", cleanCharacter);
        using SqliteDataReader reader = command.ExecuteReader();

        return reader.Read()
            ? new() { CharacterText = reader.GetString(0), MasteryScore = reader.GetDouble(1), Attempts = reader.GetInt32(2), Correct = reader.GetInt32(3), ConsecutiveCorrect = reader.GetInt32(4), IsIntroduced = reader.GetInt32(5) != 0, IsMastered = reader.GetInt32(6) != 0 }
            : new() { CharacterText = cleanCharacter };
    }

    /// <summary>
    /// Appends one prompt outcome to a session. With foreign keys on, trainingSessionId must name
    /// an existing session, and deleting that session deletes its results through the cascade.
    /// </summary>
    internal void SavePromptResult(long trainingSessionId, string promptType, string targetText,
        string? recognizedText, string? normalizedResponse, string outcome, bool wasRetry,
        int? responseMilliseconds = null)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"INSERT INTO PromptResults
(TrainingSessionId, PromptType, TargetText, RecognizedText, NormalizedResponse, Outcome, WasRetry, ResponseMilliseconds, CreatedUtc)
VALUES
(@SessionId, @PromptType, @Target, @Recognized, @Normalized, @Outcome, @WasRetry, @ResponseMs, @CreatedUtc);";
        command.Parameters.AddWithValue("@SessionId", trainingSessionId);
        command.Parameters.AddWithValue("@PromptType", promptType);
        command.Parameters.AddWithValue("@Target", targetText);
        // Null, empty or whitespace-only text is stored as NULL, so an empty transcription and a
        // missing one look the same in the table.
        command.Parameters.AddWithValue("@Recognized", string.IsNullOrWhiteSpace(recognizedText) ? (object)DBNull.Value : recognizedText);
        command.Parameters.AddWithValue("@Normalized", string.IsNullOrWhiteSpace(normalizedResponse) ? (object)DBNull.Value : normalizedResponse);
        command.Parameters.AddWithValue("@Outcome", outcome);
        command.Parameters.AddWithValue("@WasRetry", wasRetry ? 1 : 0);
        // A missing response time is stored as NULL rather than 0.
        command.Parameters.AddWithValue("@ResponseMs", responseMilliseconds.HasValue ? responseMilliseconds.Value : DBNull.Value);
        command.Parameters.AddWithValue("@CreatedUtc", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores the mastery score, counters and flags exactly as passed in, creating the row or
    /// replacing every stored value. Any calculation of those values happens before this method is
    /// called.
    /// </summary>
    internal void SaveCharacterProgress(long operatorProfileId, string character, double mastery,
        int attempts, int correct, int consecutiveCorrect, bool introduced, bool mastered)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"INSERT INTO CharacterProgress
(OperatorProfileId, CharacterText, MasteryScore, Attempts, Correct,
 ConsecutiveCorrect, IsIntroduced, IsMastered, LastPracticedUtc)
VALUES
(@OperatorId, @Character, @Mastery, @Attempts, @Correct,
 @Streak, @Introduced, @Mastered, @Now)
ON CONFLICT(OperatorProfileId, CharacterText) DO UPDATE SET
    MasteryScore = excluded.MasteryScore,
    Attempts = excluded.Attempts,
    Correct = excluded.Correct,
    ConsecutiveCorrect = excluded.ConsecutiveCorrect,
    IsIntroduced = excluded.IsIntroduced,
    IsMastered = excluded.IsMastered,
    LastPracticedUtc = excluded.LastPracticedUtc;";
        command.Parameters.AddWithValue("@OperatorId", operatorProfileId);
        command.Parameters.AddWithValue("@Character", character.Trim().ToUpperInvariant());
        command.Parameters.AddWithValue("@Mastery", mastery);
        command.Parameters.AddWithValue("@Attempts", attempts);
        command.Parameters.AddWithValue("@Correct", correct);
        command.Parameters.AddWithValue("@Streak", consecutiveCorrect);
        command.Parameters.AddWithValue("@Introduced", introduced ? 1 : 0);
        command.Parameters.AddWithValue("@Mastered", mastered ? 1 : 0);
        // LastPracticedUtc is refreshed on every save. FirstIntroducedUtc is never written by this
        // method.
        command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates the profile's mode, resume text and speeds for later resumption. It does not change
    /// LastTrainingUtc.
    /// </summary>
    internal void SaveResumeState(long operatorProfileId, string mode, string resumeState,
        int characterWpm, double effectiveWpm)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
        @"UPDATE OperatorProfiles SET
    CurrentMode = @Mode,
    ResumeState = @ResumeState,
    CurrentCharacterWpm = @CharWpm,
    CurrentEffectiveWpm = @EffectiveWpm,
    DateModifiedUtc = @Now
WHERE Id = @Id;";
        command.Parameters.AddWithValue("@Mode", mode.Trim());
        // A null resume state is stored as an empty string, the same as in AddOperatorProfile.
        command.Parameters.AddWithValue("@ResumeState", resumeState ?? string.Empty);
        command.Parameters.AddWithValue("@CharWpm", characterWpm);
        command.Parameters.AddWithValue("@EffectiveWpm", effectiveWpm);
        command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("@Id", operatorProfileId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a fresh connection that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection($"Data Source={_databasePath}");
        connection.Open();
        using SqliteCommand pragmaCommand = connection.CreateCommand();
        pragmaCommand.CommandText = @"PRAGMA foreign_keys = ON;";
        pragmaCommand.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Reads columns by name rather than position, so every profile SELECT must include all nine of
    /// these columns under these names. A NULL Callsign or ResumeState becomes an empty string.
    /// </summary>
    private static OperatorProfile ReadOperator(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(reader.GetOrdinal("Id")),
        DisplayName = reader.GetString(reader.GetOrdinal("DisplayName")),
        Callsign = reader.IsDBNull(reader.GetOrdinal("Callsign")) ? string.Empty : reader.GetString(reader.GetOrdinal("Callsign")),
        CurrentCharacterWpm = reader.GetInt32(reader.GetOrdinal("CurrentCharacterWpm")),
        CurrentEffectiveWpm = reader.GetDouble(reader.GetOrdinal("CurrentEffectiveWpm")),
        CurrentMode = reader.GetString(reader.GetOrdinal("CurrentMode")),
        ResumeState = reader.IsDBNull(reader.GetOrdinal("ResumeState")) ? string.Empty : reader.GetString(reader.GetOrdinal("ResumeState")),
        LastTrainingUtc = reader.IsDBNull(reader.GetOrdinal("LastTrainingUtc")) ? null : DateTime.Parse(reader.GetString(reader.GetOrdinal("LastTrainingUtc"))).ToUniversalTime(),
        IsActive = reader.GetInt32(reader.GetOrdinal("IsActive")) != 0
    };
}
