namespace ObroZa.Shared.Enums.Security;

/// <summary>
/// How a serial key debits watch time: a flat 30 seconds a block, or scaled by playback speed.
/// </summary>
public enum EWatchTimeType
{
    DebitBySpeed = 0,
    Debit1X = 1
}
