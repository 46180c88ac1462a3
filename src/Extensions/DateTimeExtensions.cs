/*
 * Clears the time zone kind from a nullable date, leaving null and already-Unspecified values as
 * they are.
 */
namespace Lordetro.Em2s.Application.DataConnectors.Extensions;

using System;

public static class DateTimeExtensions
{
    public static DateTime? ToUnspecifiedKind(this DateTime? parsedDate)
    {
        if(parsedDate is null || parsedDate.Value.Kind == DateTimeKind.Unspecified)
        {
            return parsedDate;
        }

        // Only the kind label changes and the ticks stay, so 10:00 UTC becomes 10:00 Unspecified
        // with no conversion.
        return DateTime.SpecifyKind(parsedDate.Value, DateTimeKind.Unspecified);
    }
}
