/*
 * Contract for asynchronously writing an operation and its details, with cancellation.
 */
namespace NorleLin.Core.Abstractions;

public interface IAuditLog
{
    Task WriteAsync(string operation, string details, CancellationToken cancellationToken = default);
}
