// A small replacement for EmbedIO on System.Net.HttpListener: [Route] controllers and the Web API module.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EmbedIO.Routing;

namespace EmbedIO.WebApi;

public abstract class WebApiController
{
    public IHttpContext HttpContext { get; internal set; }
    public IHttpRequest Request => HttpContext?.Request;
    public IHttpResponse Response => HttpContext?.Response;
}

public class WebApiModule : IWebModule
{
    private sealed record RouteEntry(HttpVerbs Verb, string[] Template, MethodInfo Method, Func<WebApiController> Create);

    private readonly List<RouteEntry> _routes = new List<RouteEntry>();

    public WebApiModule(string baseRoute) => BaseRoute = WebServer.NormalizeBase(baseRoute);

    public string BaseRoute { get; }

    // Registers every [Route] method of T; each request gets a new T.
    public WebApiModule WithController<T>() where T : WebApiController, new()
    {
        foreach (var method in typeof(T).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            foreach (var route in method.GetCustomAttributes<RouteAttribute>(true))
                _routes.Add(new RouteEntry(route.Verb, Split(route.Route), method, () => new T()));
        return this;
    }

    public async Task HandleRequestAsync(IHttpContext context)
    {
        var method = context.Request.HttpMethod ?? string.Empty;
        if (method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = 204;
            context.Response.Headers["Access-Control-Allow-Origin"] = "*";
            context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
            context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-GarraDex-Client-Id";
            return;
        }

        Enum.TryParse(method, true, out HttpVerbs verb);
        var path = (context as ListenerHttpContext)?.RawRequestedPath ?? context.RequestedPath;
        var segments = Split(path).Select(Uri.UnescapeDataString).ToArray();
        foreach (var route in _routes)
        {
            if (route.Verb != HttpVerbs.Any && route.Verb != verb) continue;
            var values = Match(route.Template, segments);
            if (values == null) continue;
            await InvokeAsync(route, values, context).ConfigureAwait(false);
            return;
        }
        await context.SendErrorAsync(404, "Not found.").ConfigureAwait(false);
    }

    private static async Task InvokeAsync(RouteEntry route, Dictionary<string, string> values, IHttpContext context)
    {
        var parameters = route.Method.GetParameters();
        var args = new object[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            var type = p.ParameterType;
            if (values.TryGetValue(p.Name ?? string.Empty, out var raw))
            {
                try { args[i] = type == typeof(string) ? raw : TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, raw); }
                catch (Exception)
                {
                    await context.SendErrorAsync(400, $"Invalid value for parameter '{p.Name}'.").ConfigureAwait(false);
                    return;
                }
            }
            else args[i] = p.HasDefaultValue ? p.DefaultValue : type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        var controller = route.Create();
        controller.HttpContext = context;
        try
        {
            if (route.Method.Invoke(controller, args) is Task task) await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var inner = ex is TargetInvocationException { InnerException: not null } t ? t.InnerException : ex;
            await context.SendErrorAsync(500, inner.Message).ConfigureAwait(false);
        }
    }

    private static string[] Split(string path) => (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);

    // Literal segments compare case-insensitively; "{name}" takes one segment. Null when no match.
    private static Dictionary<string, string> Match(string[] template, string[] segments)
    {
        if (template.Length != segments.Length) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < template.Length; i++)
        {
            var t = template[i];
            if (t.Length > 2 && t[0] == '{' && t[^1] == '}') values[t[1..^1]] = segments[i];
            else if (!t.Equals(segments[i], StringComparison.OrdinalIgnoreCase)) return null;
        }
        return values;
    }
}
