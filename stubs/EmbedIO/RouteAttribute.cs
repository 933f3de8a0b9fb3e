// A small replacement for EmbedIO on System.Net.HttpListener: the [Route] attribute.
using System;

namespace EmbedIO.Routing;

// A controller method's verb and route, e.g. "/v1/asset/{id}/file"; {name} binds the parameter of that name.
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class RouteAttribute : Attribute
{
    public RouteAttribute(HttpVerbs verb, string route)
    {
        Verb = verb;
        Route = route ?? throw new ArgumentNullException(nameof(route));
    }

    public HttpVerbs Verb { get; }
    public string Route { get; }
}
