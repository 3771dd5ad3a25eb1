/*
 * Defines a companion interface for status, sign-in, command drafting and sign-out, and a factory
 * that builds the one implementation shown here, which forwards every call unchanged to a
 * CodexBridge created for the given profile id.
 */
namespace Zenmevan.Control.Desktop.Services;
using Zenmevan.Control.Companion;
using Zenmevan.Control.Contracts;

public interface IChatGptCompanion
{
    Task<ChatGptStatus> StatusAsync(CancellationToken cancellationToken = default);
    Task SignInAsync(CancellationToken cancellationToken = default);
    Task<CommandDraft> DraftAsync(ServerSummary server, string prompt, CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
public static class CompanionFactory
{
    public static IChatGptCompanion Create(string profileId) => new CodexChatGptCompanion(profileId);
}
/// <summary>
/// Disposing the companion disposes its bridge, but Create returns only the interface, so a caller
/// must cast to IAsyncDisposable to release it.
/// </summary>
internal sealed class CodexChatGptCompanion(string profileId) : IChatGptCompanion, IAsyncDisposable
{
    /// <summary>
    /// Each companion owns its own bridge, created once with the profile id given to the factory.
    /// </summary>
    private readonly CodexBridge _bridge = new(profileId);
    public Task<ChatGptStatus> StatusAsync(CancellationToken cancellationToken = default) => _bridge.StatusAsync(cancellationToken);
    public Task SignInAsync(CancellationToken cancellationToken = default) => _bridge.SignInAsync(cancellationToken);
    public Task<CommandDraft> DraftAsync(ServerSummary server, string prompt, CancellationToken cancellationToken = default) =>
        _bridge.DraftAsync(server, prompt, cancellationToken);
    public Task SignOutAsync(CancellationToken cancellationToken = default) => _bridge.SignOutAsync(cancellationToken);
    public ValueTask DisposeAsync() => _bridge.DisposeAsync();
}
