using System;
using System.Globalization;
using UnityEngine;

namespace Syrolor.Boats;

/// <summary>
/// The installed skin shader set is missing a few non-skinned material keywords.
/// Unity reports this as a log error even if the skin is applied successfully. Keep
/// genuine errors visible, but suppress this repetitive keyword-mismatch text.
/// </summary>
internal sealed class SkinKeywordNoiseLogHandler : ILogHandler
{
    /// <summary>
    /// May be null, and then every message is dropped, not just the suppressed ones.
    /// </summary>
    private readonly ILogHandler _inner;

    internal SkinKeywordNoiseLogHandler(ILogHandler inner)
    {
        _inner = inner;
    }

    private static bool ShouldSuppress(LogType logType, string message)
    {
        // Only errors are filtered; warnings and info with the same text still pass.
        if (logType != LogType.Error || string.IsNullOrEmpty(message)) return false;
        if (message.IndexOf("comes from a different shader", StringComparison.OrdinalIgnoreCase) < 0) return false;
        return message.IndexOf("Local keyword _SKIN_TYPE_", StringComparison.Ordinal) >= 0 ||
               message.IndexOf("Local keyword _SKIN_AFFECTS_", StringComparison.Ordinal) >= 0;
    }

    public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args)
    {
        // Matching runs on the formatted text, but the inner handler still gets the raw format and
        // args.
        string message = format;
        try
        {
            if (args != null && args.Length > 0)
                message = string.Format(CultureInfo.InvariantCulture, format, args);
        }
        catch
        {
            // A bad format string must not throw out of the log handler, so the raw format is
            // matched instead.
            message = format;
        }

        if (ShouldSuppress(logType, message)) return;
        _inner?.LogFormat(logType, context, format, args);
    }

    public void LogException(Exception exception, UnityEngine.Object context)
    {
        // Exceptions are never filtered.
        _inner?.LogException(exception, context);
    }
}
