/*
 * Carries the relay's HTTP status and short error code alongside the readable message.
 */
namespace Obsalin.Shared;

public sealed class RelayException : Exception
{
    public RelayException(int status, string error, string message) : base(message)
    {
        Status = status;
        Error = error;
    }

    public int Status { get; }
    public string Error { get; }
}
