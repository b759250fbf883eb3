/*
 * Core client services: an exception handler base that writes to the console, an in-memory
 * publish/subscribe hub, the local analytics store over the EF Core context, and a base for push
 * registration. DataService opens a fresh context from the factory for each call, so no tracked
 * state outlives a method. PushNotificationServiceBase leaves building the device installation to
 * platform subclasses and sends it through IPushNotificationController.
 */
using Microsoft.EntityFrameworkCore;
using ObroZa.Client.Core.Controllers.PushNotification;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PushNotification;

namespace ObroZa.Client.Core.Services;

public interface IWindowEventsService
{
    event EventHandler WindowClosed;
    void Windowclosing();
}

public abstract class ExceptionHandlerBase : IExceptionHandler
{
    /// <summary>
    /// The public Handle passes an empty parameter dictionary. The base overload ignores the
    /// parameters and writes only the exception's type name and message to standard error, so
    /// subclasses override the protected overload to do more.
    /// </summary>
    public void Handle(Exception exception) => Handle(exception, new Dictionary<string, object?>());

    protected virtual void Handle(Exception exception, Dictionary<string, object?> parameters)
    {
        Console.Error.WriteLine($"{exception.GetType().Name}: {exception.Message}");
    }
}

public class PubSubService : IPubSubService
{
    /// <summary>
    /// Pairs are kept in subscription order and duplicates are allowed. Subscribing the same
    /// handler twice to one message makes Publish call it twice, and each returned action removes
    /// one copy.
    /// </summary>
    private readonly List<(string Message, Func<object?, Task> Handler)> _handlers = new();

    public Action Subscribe(string message, Func<object?, Task> handler)
    {
        lock (_handlers) _handlers.Add((message, handler));
        return () => { lock (_handlers) _handlers.Remove((message, handler)); };
    }

    public Task Publish(string message, object? payload = null)
    {
        List<Func<object?, Task>> handlers;
        // The matching handlers are copied under the lock and invoked outside it. A handler can
        // therefore subscribe or unsubscribe during Publish without changing the list being read.
        lock (_handlers) handlers = _handlers.Where(h => h.Message == message).Select(h => h.Handler).ToList();
        // With no subscribers WhenAll gets an empty set and the task completes at once. Otherwise
        // it completes when every handler's task has, and faults if any of them faulted.
        return Task.WhenAll(handlers.Select(handler => handler(payload)));
    }
}

/// <summary>
/// The analytics kept in the local database.
/// </summary>
public class DataService(IDbContextFactory<ClientAppDbContext> dbContextFactory) : IDataService
{
    public async Task<Analytics21?> GetAnalytics21ById(int contentId, int productId, int userId, int activationId)
    {
        // Each call creates and disposes its own context, so calls share no tracked entities and
        // the service can be registered as transient.
        await using var db = await dbContextFactory.CreateDbContextAsync();
        return await db.Analytics.FirstOrDefaultAsync(a => a.ContentId == contentId && a.ProductId == productId && a.UserId == userId && a.ActivationId == activationId);
    }

    public async Task<AnalyticsDetails21?> GetAnalyticsDetailsById(int contentId, int productId, int userId, int activationId)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync();
        return await db.AnalyticsDetails.FirstOrDefaultAsync(a => a.ContentId == contentId && a.ProductId == productId && a.UserId == userId && a.ActivationId == activationId);
    }

    public async Task<int> SaveAnalyticsDetails(AnalyticsDetails21 analyticsDetails)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync();
        // Update inserts the row when _Id is 0, letting SQLite assign the key, and updates it
        // otherwise. For example, a new record passed in with _Id 0 gets its generated id, say 5,
        // and 5 is returned.
        db.Update(analyticsDetails);
        await db.SaveChangesAsync();
        return analyticsDetails._Id;
    }

    public async Task<int> SaveAnalyticsLog(AnalyticsLog21 analyticsLog)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync();
        db.Update(analyticsLog);
        await db.SaveChangesAsync();
        return analyticsLog._Id;
    }

    public async Task<long> WatchTimeInSecondsDebitForProductByActivationId(int activationId)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync();
        // EF Core turns the sum over no rows into 0, so an activation with no rows debits 0. Rows
        // of 120 and 300 seconds give 420.
        return await db.AnalyticsDetails.Where(a => a.ActivationId == activationId).SumAsync(a => a.WatchTimeInSecondsDetails);
    }
}

public class ContentService : IContentService
{
}

public class ProductService : IProductService
{
}

/// <summary>
/// Registers this device's push channel with the API.
/// </summary>
public abstract partial class PushNotificationServiceBase : IPushNotificationService
{
    [AutoInject] protected IPushNotificationController pushNotificationController = default!;

    /// <summary>
    /// Stays false unless a platform subclass overrides it.
    /// </summary>
    public virtual bool NotificationsSupported => false;

    public string Token { get; set; }

    public abstract Task<DeviceInstallationDto> GetDeviceInstallation();

    public async Task RegisterDevice(CancellationToken cancellationToken)
    {
        var installation = await GetDeviceInstallation();
        // The cancellation token reaches only the HTTP post; building the installation cannot be
        // cancelled.
        await pushNotificationController.RegisterDevice(installation, cancellationToken);
    }
}
