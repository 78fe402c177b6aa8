using IdentityServer4.Validation;
using IxvoLio.Abp.IdentityServer.CarSiOAuth2;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Modularity;
using Xunit;

namespace Security.Tests;

[DependsOn(typeof(AbpIdentityServerCarSiOAuth2Module))]
public class TestModule : AbpModule;

public class CarSiOAuth2Tests
{
    private static IServiceProvider Start(Dictionary<string, string?> settings)
    {
        settings["Abp:Telemetry:IsEnabled"] = "false";
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        var application = services.AddApplication<TestModule>();
        var provider = services.BuildServiceProvider();
        application.Initialize(provider);
        return provider.CreateScope().ServiceProvider;
    }

    [Fact]
    public void Module_registers_the_grant_and_binds_its_options()
    {
        var provider = Start(new() { ["CarSiOAuth2Option:ClientId"] = "client", ["CarSiOAuth2Option:Url"] = "http://127.0.0.1:1" });

        Assert.Contains(provider.GetServices<IExtensionGrantValidator>(), v => v.GrantType == "carsi_oauth2");
        var options = provider.GetRequiredService<IOptions<CarSiOAuth2Option>>().Value;
        Assert.Equal("client", options.ClientId);
        Assert.Equal("http://127.0.0.1:1", options.Url);
    }
}
