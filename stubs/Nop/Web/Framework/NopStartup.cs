// Stand-in for nopCommerce's INopStartup, written from the plug-in's calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>A plug-in's start-up: its services, and its part of the request pipeline (by Order, among routing at 400 and endpoints at 900).</summary>
public partial interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    int Order { get; }
}
