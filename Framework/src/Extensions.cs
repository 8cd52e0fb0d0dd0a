/*
 * Lets any ILogger bump a named Counters entry, ignoring null or empty names.
 */
using Framework.Core;
using Serilog;

namespace Framework;

public static class Extensions
{
    public static void IncrementCounter( this ILogger logger, string counterName ) {
        if ( !string.IsNullOrEmpty( counterName ) )
            Counters.Increment( counterName );
    }
}
