/*
 * Immutable value-compared record that pairs an error code string with a message.
 */
namespace Zenmevan.Control.Contracts;

public sealed record ApiError(string Code, string Message);
