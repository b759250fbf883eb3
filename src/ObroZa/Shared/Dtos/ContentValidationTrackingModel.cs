using ObroZa.Shared.Enums.Security;
using ObroZa.Shared.Resources;

namespace ObroZa.Shared.Dtos;

/// <summary>
/// The opens and watch-time balances of a content of an activation, and the debit counters that
/// the players add to while a content plays.
/// </summary>
public class ContentValidationTrackingModel
{
    public ContentValidationTrackingModel(long serialKeyOpens, long additionalOpens, long consumedOpens, long opensDetails)
    {
        OpensBalanceTotal = serialKeyOpens + additionalOpens - consumedOpens - opensDetails;
    }

    public ContentValidationTrackingModel(long serialKeyOpens, long additionalOpens, long consumedOpens, long opensDetails,
        float? serialKeyWatchTime, float additionalWatchTime, long durationInSeconds, long consumedWatchTime, long watchTimeInSecondsDetails,
        long watchTimeInHoursCreditForProduct, long watchTimeInSecondsDebitForProductByActivationId, int eWatchTimeType)
        : this(serialKeyOpens, additionalOpens, consumedOpens, opensDetails)
    {
        WatchTimeInSecondsAllowedTotal = (long)(durationInSeconds * ((serialKeyWatchTime ?? 0) + additionalWatchTime)) - consumedWatchTime;
        WatchTimeInSecondsDebitFromAnalyticsDetails = watchTimeInSecondsDetails;
        WatchTimeInHoursCreditForProduct = watchTimeInHoursCreditForProduct;
        WatchTimeInSecondsDebitForProduct = watchTimeInSecondsDebitForProductByActivationId;
        EWatchTimeType = (EWatchTimeType)eWatchTimeType;
    }

    public long OpensBalanceTotal { get; }
    public string OpensBalanceTotalTitle => AppStrings.OpensBalanceTotalTitle;
    public string OpensBalanceTotalMessage => AppStrings.OpensBalanceTotalMessage;

    public EWatchTimeType EWatchTimeType { get; }

    /// <summary>
    /// The content's allowance less what the product has consumed; this content's own debits come off below.
    /// </summary>
    long WatchTimeInSecondsAllowedTotal { get; }

    /// <summary>
    /// This content's debited total: it starts at what the details record holds and grows as it plays.
    /// </summary>
    public long WatchTimeInSecondsDebitFromAnalyticsDetails { get; set; }

    /// <summary>
    /// What this viewing session has debited; it starts at zero.
    /// </summary>
    public long WatchTimeInSecondsDebitForAnalyticsLog { get; set; }

    /// <summary>
    /// What the activation has debited over all its contents; it starts at the stored total.
    /// </summary>
    public long WatchTimeInSecondsDebitForProduct { get; set; }

    public long WatchTimeInSecondsBalanceTotal => WatchTimeInSecondsAllowedTotal - WatchTimeInSecondsDebitFromAnalyticsDetails;
    public string WatchTimeInSecondsBalanceTotalTitle => AppStrings.WatchTimeBalanceTotalTitle;
    public string WatchTimeInSecondsBalanceTotalMessage => AppStrings.WatchTimeBalanceTotalMessage;

    public long WatchTimeInHoursCreditForProduct { get; }
    public long WatchTimeInSecondsCreditForProduct => WatchTimeInHoursCreditForProduct * 3600;
    public long WatchTimeInSecondsBalanceForProduct => WatchTimeInSecondsCreditForProduct - WatchTimeInSecondsDebitForProduct;
    public string WatchTimeInSecondsBalanceForProductTitle => AppStrings.WatchTimeBalanceForProductTitle;
    public string WatchTimeInSecondsBalanceForProductMessage => AppStrings.WatchTimeBalanceForProductMessage;
}
