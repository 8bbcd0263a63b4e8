// Stand-in for the terminology web service (UMKB API): answers GET /bel/where?code=C on 127.0.0.1
// from a map of codes to concept ids; a request without the key header gets 401.
namespace StandIns;

public static class UmkbStandIn
{
    /// <summary>Listens on the port (0: a free one) and returns the service's URL.</summary>
    public static async Task<string> Start(int port, Dictionary<string, ulong[]> codes)
    {
        var app = WebApplication.Create();
        app.Urls.Add($"http://127.0.0.1:{port}");
        app.MapGet("/bel/where", (HttpRequest request, string code) =>
            request.Headers.ContainsKey("key") ? Results.Json(codes.GetValueOrDefault(code) ?? []) : Results.StatusCode(401));
        await app.StartAsync();
        return app.Urls.First();
    }
}
