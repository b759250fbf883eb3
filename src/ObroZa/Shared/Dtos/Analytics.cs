/*
 * Entities for the client's local analytics tables. Analytics21 holds a product's opens and watch
 * time for a content, AnalyticsDetails21 this device's running totals, and AnalyticsLog21 one row
 * per viewing session. DataService looks rows up by content, product, user and activation ids
 * together, and ClientAppDbContext makes _Id the key of each.
 */
namespace ObroZa.Shared.Dtos;

/// <summary>
/// The product's analytics for a content: opens and watch time consumed and granted on top.
/// </summary>
public class Analytics21
{
    public int _Id { get; set; }
    public int ContentId { get; set; }
    public int ProductId { get; set; }
    public int TenantId { get; set; }
    public int ActivationId { get; set; }
    public int UserId { get; set; }
    public DateTimeOffset LastPlayedAt { get; set; }
    public long ConsumedOpens { get; set; }
    public long AdditionalOpens { get; set; }
    public long ConsumedWatchTime { get; set; }
    public float AdditionalWatchTime { get; set; }
}

/// <summary>
/// This device's running totals for a content of an activation.
/// </summary>
public class AnalyticsDetails21
{
    /// <summary>
    /// Zero on a new record. Saving it through DataService inserts it, and the database assigns the
    /// key.
    /// </summary>
    public int _Id { get; set; }
    public Guid SyncId { get; set; }
    public int ActivationId { get; set; }
    public int ProductId { get; set; }
    public int ContentId { get; set; }
    public int TenantId { get; set; }
    public int UserId { get; set; }
    public long OpensDetails { get; set; }
    /// <summary>
    /// DataService sums this over every content of an activation to get the watch time this device
    /// has debited for that activation.
    /// </summary>
    public long WatchTimeInSecondsDetails { get; set; }
    public DateTimeOffset StartDateTimeDetails { get; set; }
    public DateTimeOffset EndDateTimeDetails { get; set; }
}

/// <summary>
/// One viewing session.
/// </summary>
public class AnalyticsLog21
{
    public int _Id { get; set; }
    public Guid SyncId { get; set; }
    public bool Sync { get; set; }
    public DateTimeOffset SyncDate { get; set; }
    public int ActivationId { get; set; }
    public int ProductId { get; set; }
    public int ContentId { get; set; }
    public int ContentKey { get; set; }
    public int TenantId { get; set; }
    public int UserId { get; set; }
    public string DeviceName { get; set; }
    public string DeviceType { get; set; }
    public string DeviceIdeom { get; set; }
    public string PublicIpAddress { get; set; }
    public long WatchDurationInSeconds { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset EndedAt { get; set; }
}
