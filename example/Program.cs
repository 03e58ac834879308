using Nop.Web.Framework.Infrastructure.Extensions;

// The example host: nopCommerce's stand-in with the plug-in in it.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureApplicationServices(builder);

var app = builder.Build();
await app.StartEngineAsync();
app.Run();
