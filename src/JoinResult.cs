/*
 * Holds what joining a session returns: token, technician name and expiry.
 */
namespace Obsalin.Shared;

public sealed record JoinResult(string Token, string TechName, long ExpiresAt);
