// Stand-in for the EmbedIO package (not served here): attribute-routed Web API controllers.
using System.Globalization;
using System.Reflection;
using EmbedIO.Routing;

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RouteAttribute(HttpVerbs verb, string route) : Attribute
    {
        public HttpVerbs Verb { get; } = verb;
        public string Route { get; } = route;
    }
}

namespace EmbedIO.WebApi
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class QueryFieldAttribute : Attribute { }

    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; }
        protected IHttpRequest Request => HttpContext.Request;
        protected IHttpResponse Response => HttpContext.Response;
    }

    /// <summary>
    /// Routes match only by their exact text once trailing slashes are trimmed. A template such as
    /// "/items/{id}", which EmbedIO fills from the path, matches here only that literal path.
    /// </summary>
    public class WebApiModule : WebModuleBase
    {
        private readonly List<(MethodInfo Method, RouteAttribute Route, Func<WebApiController> Factory)> _routes = new();

        public WebApiModule(string baseRoute) : base(baseRoute) { }

        public override bool IsFinalHandler => true;

        public WebApiModule WithController<TController>(Func<TController> factory) where TController : WebApiController
        {
            foreach (var method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                    _routes.Add((method, route, () => factory()));
            return this;
        }

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            var path = Normalize(context.RequestedPath);
            var verb = context.Request.HttpVerb;
            var (method, _, factory) = _routes.FirstOrDefault(r =>
                (r.Route.Verb == HttpVerbs.Any || r.Route.Verb == verb) && Normalize(r.Route.Route) == path);
            if (method == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            var controller = factory();
            controller.HttpContext = context;
            var args = method.GetParameters().Select(p => Bind(p, context.Request)).ToArray();
            // Every controller writes its own response and returns a plain Task.
            if (method.Invoke(controller, BindingFlags.DoNotWrapExceptions, null, args, null) is Task task)
                await task.ConfigureAwait(false);
        }

        private static string Normalize(string route)
        {
            var trimmed = route.TrimEnd('/');
            return trimmed.Length == 0 ? "/" : trimmed;
        }

        private static object? Bind(ParameterInfo parameter, IHttpRequest request)
        {
            var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            var value = parameter.IsDefined(typeof(QueryFieldAttribute)) ? request.QueryString[parameter.Name] : null;
            if (value != null) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }
    }

    public static class WebApiExtensions
    {
        public static WebServer WithWebApi(this WebServer server, string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure(module);
            return server.WithModule(module);
        }
    }
}
