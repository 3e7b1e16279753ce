/*
 * Severity levels for messages: error, info, success and warning.
 */
namespace Bratalor.Central.Store.Domain.Common.Models;

public enum MessageSeverityEnum
{
    Error,
    Info,
    Success,
    Warning,
}
