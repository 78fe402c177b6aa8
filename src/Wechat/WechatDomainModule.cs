/*
 * Registers the in-memory link repository as a singleton, so everything in one provider shares its
 * rows.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.Wechat;

public class WechatDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<IUserExtensionRepository, UserExtensionRepository>();
    }
}
