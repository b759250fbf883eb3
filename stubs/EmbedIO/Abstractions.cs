// Stand-in for the EmbedIO package (not served here): enums, context interfaces and the module base class.
using System.Collections.Specialized;
using System.Net;

namespace EmbedIO;

public enum HttpListenerMode { EmbedIO }

public enum HttpVerbs { Any, Delete, Get, Head, Options, Patch, Post, Put }

public interface IWebModule
{
    string BaseRoute { get; }
    bool IsFinalHandler { get; }
    Task HandleRequestAsync(IHttpContext context);
}

public abstract class WebModuleBase : IWebModule
{
    protected WebModuleBase(string baseRoute) => BaseRoute = baseRoute;

    public string BaseRoute { get; }

    public abstract bool IsFinalHandler { get; }

    /// <summary>
    /// This stub hands every request straight to OnRequestAsync. EmbedIO's module base first
    /// matches the request path against BaseRoute.
    /// </summary>
    public Task HandleRequestAsync(IHttpContext context) => OnRequestAsync(context);

    protected abstract Task OnRequestAsync(IHttpContext context);
}

public interface IHttpContext
{
    IHttpRequest Request { get; }
    IHttpResponse Response { get; }
    string RequestedPath { get; }
    CancellationToken CancellationToken { get; }
}

public interface IHttpRequest
{
    HttpVerbs HttpVerb { get; }
    NameValueCollection Headers { get; }
    NameValueCollection QueryString { get; }
    Stream InputStream { get; }
}

public interface IHttpResponse
{
    int StatusCode { get; set; }
    string ContentType { get; set; }
    long ContentLength64 { get; set; }
    WebHeaderCollection Headers { get; }
    Stream OutputStream { get; }
}

internal sealed class ListenerContext(HttpListenerContext inner, string requestedPath, CancellationToken token) : IHttpContext
{
    public IHttpRequest Request { get; } = new ListenerRequest(inner.Request);
    public IHttpResponse Response { get; } = new ListenerResponse(inner.Response);
    public string RequestedPath { get; } = requestedPath;
    public CancellationToken CancellationToken { get; } = token;
}

internal sealed class ListenerRequest(HttpListenerRequest inner) : IHttpRequest
{
    public HttpVerbs HttpVerb => Enum.TryParse<HttpVerbs>(inner.HttpMethod, true, out var verb) ? verb : HttpVerbs.Any;
    public NameValueCollection Headers => inner.Headers;
    public NameValueCollection QueryString => inner.QueryString;
    public Stream InputStream => inner.InputStream;
}

internal sealed class ListenerResponse(HttpListenerResponse inner) : IHttpResponse
{
    public int StatusCode { get => inner.StatusCode; set => inner.StatusCode = value; }
    public string ContentType { get => inner.ContentType; set => inner.ContentType = value; }
    public long ContentLength64 { get => inner.ContentLength64; set => inner.ContentLength64 = value; }
    public WebHeaderCollection Headers => inner.Headers;
    public Stream OutputStream => inner.OutputStream;
}
