using Nop.Web.Framework.Infrastructure.Extensions;

// The example host: nopCommerce's stand-in with the plug-in in it, run from its own folder (where the plug-ins are copied).
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.ConfigureApplicationServices(builder);

var app = builder.Build();
app.UseDeveloperExceptionPage();
app.ConfigureRequestPipeline();
await app.StartEngineAsync();
app.Run();
