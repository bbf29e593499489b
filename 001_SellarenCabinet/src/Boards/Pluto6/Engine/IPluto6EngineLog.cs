/*
 * Declares a Pluto6 engine log that filters text by channel and records failures.
 */
using System;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

public interface IPluto6EngineLog
{
    bool IsEnabled(Pluto6LogChannel channel);

    void Write(Pluto6LogChannel channel, string text);

    /// <summary>
    /// Message and terminating default to null, so callers may leave them out.
    /// </summary>
    void ReportFailure(
        string source,
        Exception exception,
        string? message = null,
        bool? terminating = null);

    void SetEngine(string engineName);
}

public enum Pluto6LogChannel
{
    Autoplay,
    Game,
    Sound,
    CcTalk,
    Reels,
    Errors,
}
