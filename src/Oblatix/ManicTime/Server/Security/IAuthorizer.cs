namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Answers for the signed-in user of the current request.
/// </summary>
public interface IAuthorizer
{
    Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Throws UnauthorizedAccessException, which the pipeline answers with 403.
    /// </summary>
    Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default);
}
