// The host's part: an ASP.NET Core application that loads the module and serves IdentityServer.
using IdentityServer4.Models;
using IxvoLio.Abp.IdentityServer.CarSiOAuth2;
using Volo.Abp.Modularity;

var builder = WebApplication.CreateBuilder(args);
// Registers ExampleModule and the modules it depends on, so their pre-configure actions run during
// this call.
var application = builder.Services.AddApplication<ExampleModule>();
var app = builder.Build();
// Runs each module's initialization against the built services, after Build and before the
// pipeline starts.
application.Initialize(app.Services);
app.UseIdentityServer();
app.Run();

[DependsOn(typeof(AbpIdentityServerCarSiOAuth2Module))]
public class ExampleModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        // Clients and API resources come from configuration; the signing key is made anew on each
        // start, so earlier tokens fail after a restart.
        PreConfigure<IIdentityServerBuilder>(builder => builder
            .AddInMemoryClients(configuration.GetSection("Clients"))
            .AddInMemoryApiResources(configuration.GetSection("ApiResources"))
            .AddDeveloperSigningCredential(persistKey: false));
    }
}
