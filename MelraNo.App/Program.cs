// The start: stands in for the missing desktop wrapper (see README).
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.Run();
