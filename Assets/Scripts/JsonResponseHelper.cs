using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using Newtonsoft.Json;

public static class JsonResponseHelper
{
    /// <summary>
    /// Writes the value as a JSON body; the status code set before the call is kept.
    /// </summary>
    public static async Task SendAsync(IHttpContext context, object value)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        context.Response.ContentType = "application/json";
        CorsHelper.Apply(context);
        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }
}
