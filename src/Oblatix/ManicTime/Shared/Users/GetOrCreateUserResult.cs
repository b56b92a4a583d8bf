namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The stored user, and whether it was stored before the call.
/// </summary>
public record GetOrCreateUserResult(ServerUser ServerUser, bool UserExisted);
