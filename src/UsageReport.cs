/*
 * Immutable record carrying one session's usage figures, lanes and reliability flag.
 */
namespace DrataNex;

public sealed record UsageReport(string Id, string Token, string SessionRef, int Seconds,
    LaneUsage[] Lanes, bool Reliable);
