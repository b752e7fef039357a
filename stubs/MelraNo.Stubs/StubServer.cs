// Stand-in for the cloud servers the Cloud clients call: builds the web app and maps auth, tables, app API and analysis.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelraNo.Stubs;

public static class StubServer
{
    /// <summary>
    /// Builds the stand-in on http://127.0.0.1:5000 unless <c>--urls</c> says otherwise (tests pass
    /// <c>--urls http://127.0.0.1:0</c>). <c>--Stub:TestRoutes=true</c> adds the test-only /test routes.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5000");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var store = new Store(builder.Configuration);
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        // One request at a time: the state is plain collections.
        var root = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            await store.Gate.WaitAsync();
            try { return await next(ctx); }
            finally { store.Gate.Release(); }
        });
        Auth.Map(root.MapGroup("/auth/v1").AddEndpointFilter(ApiKey), store);
        Rest.Map(root.MapGroup("/rest/v1").AddEndpointFilter(ApiKey), store);
        AppApi.Map(root, store);
        Billing.Map(root, store);
        Analysis.Map(root, store);
        return app;
    }

    /// <summary>The Supabase gateway refuses a request without the project key.</summary>
    private static async ValueTask<object?> ApiKey(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next) =>
        string.IsNullOrEmpty(ctx.HttpContext.Request.Headers["apikey"])
            ? Results.Json(new { message = "No API key found in request" }, statusCode: 401)
            : await next(ctx);
}

internal static class Http
{
    public static string? Str(JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>The app API's refusal body, <c>{code, reason}</c>.</summary>
    public static IResult Refuse(int status, string code, string reason) => Results.Json(new { code, reason }, statusCode: status);

    /// <summary>Runs <paramref name="f"/> for the caller of a valid user token; 401 otherwise.</summary>
    public static IResult Authed(Store s, HttpRequest r, Func<Account, Session, IResult> f) =>
        s.Verify(r.Headers.Authorization) is { } w ? f(w.A, w.S) : Refuse(401, "unauthorized", "Invalid or expired token.");
}
