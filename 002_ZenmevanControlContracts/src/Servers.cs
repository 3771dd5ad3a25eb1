/*
 * Immutable records: a server entry with host, port and role, and a request holding one server id.
 */
namespace Zenmevan.Control.Contracts;

public sealed record ServerSummary(string Id, string Name, string Host, int Port, string Username, string Role);

public sealed record ConnectRequest(string ServerId);
