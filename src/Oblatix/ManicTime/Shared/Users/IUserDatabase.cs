namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    /// <summary>
    /// Inserts a user with id 0, else replaces the stored one; gives the user as stored.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(int userId, CancellationToken cancellationToken = default);
}
