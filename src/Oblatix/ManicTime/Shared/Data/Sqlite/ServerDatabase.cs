using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Data.Sqlite;

/// <summary>
/// Opens connections to server.db in the data folder. The first open creates the schema, and every
/// connection attaches the same file as "dbo", so "dbo.Timelines" and "Timelines" are one table.
/// </summary>
public class ServerDatabase
{
    private static readonly HashSet<string> FilesWithSchema = new();

    private const string Schema = """
        CREATE TABLE IF NOT EXISTS Users (
            UserId INTEGER PRIMARY KEY AUTOINCREMENT, UserType TEXT NOT NULL, UserKey TEXT NOT NULL,
            Username TEXT NOT NULL, DisplayName TEXT NOT NULL, Email TEXT, Password TEXT, Token TEXT,
            CookieSecret TEXT, LockSecret TEXT, PasswordResetSecret TEXT, PasswordResetDate TEXT,
            MailError TEXT, IsActive INTEGER NOT NULL DEFAULT 1, Archived INTEGER NOT NULL DEFAULT 0,
            Deleted INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS Timelines (
            TimelineId INTEGER PRIMARY KEY AUTOINCREMENT, TimelineKey TEXT NOT NULL UNIQUE,
            PublishKey TEXT NOT NULL UNIQUE, UserId INTEGER NOT NULL, EnvironmentId TEXT NOT NULL,
            SchemaName TEXT NOT NULL, DeviceDisplayName TEXT, UpdatedUtcTime TEXT);
        CREATE TABLE IF NOT EXISTS Activities (
            ActivityId INTEGER PRIMARY KEY AUTOINCREMENT, TimelineId INTEGER NOT NULL,
            StartTime TEXT NOT NULL, EndTime TEXT NOT NULL, Name TEXT, IsActive INTEGER);
        CREATE TABLE IF NOT EXISTS Documents (
            DocumentType TEXT NOT NULL, Id TEXT NOT NULL, Owner TEXT, Key TEXT, Timestamp TEXT,
            UpdatedUtcTime TEXT, Body TEXT NOT NULL, PRIMARY KEY (DocumentType, Id));
        CREATE TABLE IF NOT EXISTS UserDownloadItems (UserId INTEGER NOT NULL, Item TEXT);
        CREATE TABLE IF NOT EXISTS UserOptions (UserId INTEGER NOT NULL, Name TEXT, Value TEXT);
        CREATE TABLE IF NOT EXISTS UserLocks (UserId INTEGER NOT NULL, LockedUntil TEXT);
        CREATE TABLE IF NOT EXISTS UserDayNotes (UserId INTEGER NOT NULL, Day TEXT, Note TEXT);
        CREATE TABLE IF NOT EXISTS UserLocations (UserId INTEGER NOT NULL, Location TEXT);
        CREATE TABLE IF NOT EXISTS UserMachines (UserId INTEGER NOT NULL, MachineName TEXT);
        CREATE TABLE IF NOT EXISTS TeamGroupUserTimelines (TimelineId INTEGER NOT NULL, UserId INTEGER NOT NULL);
        """;

    private readonly GlobalAppSettings _appSettings;

    public ServerDatabase(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public string FilePath => Path.Combine(_appSettings.GetSnapshotForGlobalScope().DataDir(), "server.db");

    public SqliteConnection Open()
    {
        var filePath = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Pooling = false,
            DefaultTimeout = 30,
        }.ToString());
        connection.Open();

        lock (FilesWithSchema)
        {
            if (FilesWithSchema.Add(filePath))
            {
                Execute(connection, Schema);
            }
        }

        using var attach = connection.CreateCommand();
        attach.CommandText = "ATTACH DATABASE @file AS dbo";
        attach.Parameters.AddWithValue("@file", filePath);
        attach.ExecuteNonQuery();
        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
