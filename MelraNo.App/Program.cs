// The start: stands in for the missing desktop wrapper (see README). The browser page is the window.
using MelraNo.App;
using MelraNo.App.Composition;
using MelraNo.Core.Configuration;
using Microsoft.AspNetCore.Http.HttpResults;

var builder = WebApplication.CreateBuilder(args);
// Started from the README (dotnet run, launchSettings) this is Development: every cloud client talks to the local stand-in.
var env = builder.Environment.IsDevelopment() ? AppEnvironment.Development : AppEnvironment.Production;
builder.Services.AddRazorComponents().AddInteractiveServerComponents(o => o.DetailedErrors = env == AppEnvironment.Development);
var data = AppPaths.ResolveDataDirectory(env);
builder.Services.AddMelraNoCloud(env, builder.Configuration["MelraNo:ServerUrl"], data);
builder.Services.AddMelraNoData(data);
builder.Services.AddMelraNoUi(env, data);

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(MelraNo.Ui.Routes).Assembly);
// Addresses without a page of their own (the start page "/" among them) still get the root
// document; the router shows its not-found view inside the layout.
app.MapFallback(() => new RazorComponentResult<App>());
app.Run();
