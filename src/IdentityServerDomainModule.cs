using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.IdentityServer;

/// <summary>
/// Adds IdentityServer and runs on its builder the actions that modules pre-configured.
/// </summary>
[DependsOn(typeof(AbpIdentityDomainModule))]
public class IdentityServerDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.ExecutePreConfiguredActions(context.Services.AddIdentityServer());
    }
}
