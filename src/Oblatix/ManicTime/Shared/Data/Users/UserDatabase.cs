using System.Globalization;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Data.Sqlite;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Data.Users;

/// <summary>
/// The Users table of the server database.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private const string Columns = "UserId, UserType, UserKey, Username, DisplayName, Email, Password, Token, CookieSecret, LockSecret, PasswordResetSecret, PasswordResetDate, MailError, IsActive, Archived, Deleted";

    private readonly ServerDatabase _serverDatabase;
    private readonly TeamDatabase _teamDatabase;

    public UserDatabase(ServerDatabase serverDatabase, TeamDatabase teamDatabase)
    {
        _serverDatabase = serverDatabase;
        _teamDatabase = teamDatabase;
    }

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserDatabase.GetAsync"))
        {
            using var connection = _serverDatabase.Open();
            using var command = connection.CreateCommand();
            var conditions = new List<string>();
            if (!query.IncludeArchived)
                conditions.Add("Archived = 0");
            if (!query.IncludeMarkedAsDeleted)
                conditions.Add("Deleted = 0");
            if (query.UserType != null)
            {
                conditions.Add("UserType = @userType AND UserKey = @userKey");
                command.Parameters.AddWithValue("@userType", query.UserType);
                command.Parameters.AddWithValue("@userKey", query.UserKey ?? "");
            }
            if (query.UserIds != null)
            {
                var names = query.UserIds.Select((id, i) =>
                {
                    command.Parameters.AddWithValue("@id" + i, id);
                    return "@id" + i;
                }).ToArray();
                conditions.Add(names.Length == 0 ? "0 = 1" : $"UserId IN ({string.Join(", ", names)})");
            }

            command.CommandText = $"SELECT {Columns} FROM Users"
                + (conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions))
                + " ORDER BY UserId";

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var users = new List<ServerUser>();
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var user = Read(reader);
                var teamIds = teams.Where(a => a.Members.Any(m => m.UserId == user.UserId)).Select(a => a.Id).ToArray();
                users.Add(teamIds.Length == 0 ? user : user with { GroupMemberships = teamIds });
            }

            return users.ToArray();
        }
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default)
        => GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
        => GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserDatabase.SaveAsync"))
        {
            using var connection = _serverDatabase.Open();
            using var command = connection.CreateCommand();
            command.CommandText = user.UserId == 0
                ? $"INSERT INTO Users ({Columns[8..]}) VALUES (@userType, @userKey, @username, @displayName, @email, @password, @token, @cookieSecret, @lockSecret, @passwordResetSecret, @passwordResetDate, @mailError, @isActive, @archived, @deleted); SELECT last_insert_rowid();"
                : "UPDATE Users SET UserType = @userType, UserKey = @userKey, Username = @username, DisplayName = @displayName, Email = @email, Password = @password, Token = @token, CookieSecret = @cookieSecret, LockSecret = @lockSecret, PasswordResetSecret = @passwordResetSecret, PasswordResetDate = @passwordResetDate, MailError = @mailError, IsActive = @isActive, Archived = @archived, Deleted = @deleted WHERE UserId = @userId; SELECT @userId;";
            command.Parameters.AddWithValue("@userId", user.UserId);
            command.Parameters.AddWithValue("@userType", user.UserType);
            command.Parameters.AddWithValue("@userKey", user.UserKey);
            command.Parameters.AddWithValue("@username", user.Username);
            command.Parameters.AddWithValue("@displayName", user.DisplayName);
            command.Parameters.AddWithValue("@email", (object?)user.Email ?? DBNull.Value);
            command.Parameters.AddWithValue("@password", (object?)user.Password ?? DBNull.Value);
            command.Parameters.AddWithValue("@token", (object?)user.Token ?? DBNull.Value);
            command.Parameters.AddWithValue("@cookieSecret", (object?)user.CookieSecret ?? DBNull.Value);
            command.Parameters.AddWithValue("@lockSecret", (object?)user.LockSecret ?? DBNull.Value);
            command.Parameters.AddWithValue("@passwordResetSecret", (object?)user.PasswordResetSecret ?? DBNull.Value);
            command.Parameters.AddWithValue("@passwordResetDate", (object?)user.PasswordResetDate?.ToString("o", CultureInfo.InvariantCulture) ?? DBNull.Value);
            command.Parameters.AddWithValue("@mailError", (object?)user.MailError ?? DBNull.Value);
            command.Parameters.AddWithValue("@isActive", user.IsActive);
            command.Parameters.AddWithValue("@archived", user.Archived);
            command.Parameters.AddWithValue("@deleted", user.Deleted);
            var userId = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            return user with { UserId = userId };
        }
    }

    public async Task<bool> DeleteAsync(int userId, CancellationToken cancellationToken = default)
    {
        using var connection = _serverDatabase.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Users WHERE UserId = @userId";
        command.Parameters.AddWithValue("@userId", userId);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) > 0;
    }

    private static ServerUser Read(SqliteDataReader reader)
    {
        string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);

        return new ServerUser
        {
            UserId = reader.GetInt32(0),
            UserType = reader.GetString(1),
            UserKey = reader.GetString(2),
            Username = reader.GetString(3),
            DisplayName = reader.GetString(4),
            Email = Text(5),
            Password = Text(6),
            Token = Text(7),
            CookieSecret = Text(8),
            LockSecret = Text(9),
            PasswordResetSecret = Text(10),
            PasswordResetDate = Text(11) is { } date ? DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : null,
            MailError = Text(12),
            IsActive = reader.GetBoolean(13),
            Archived = reader.GetBoolean(14),
            Deleted = reader.GetBoolean(15),
        };
    }
}
