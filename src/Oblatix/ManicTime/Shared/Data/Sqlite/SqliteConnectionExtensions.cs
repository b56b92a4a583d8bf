using Microsoft.Data.Sqlite;

namespace Oblatix.ManicTime.Shared.Data.Sqlite;

public static class SqliteConnectionExtensions
{
    /// <summary>
    /// Throws when the connection may only read.
    /// </summary>
    public static async Task AssertReadWriteAccessAsync(this SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA query_only";
        if (Convert.ToInt64(await command.ExecuteScalarAsync().ConfigureAwait(false)) != 0)
        {
            throw new InvalidOperationException("The server database is read-only.");
        }
    }
}
