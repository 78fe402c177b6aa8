/*
 * Registers the CarSi OAuth2 extension grant validator on the IdentityServer builder during
 * pre-configuration, then binds the CarSiOAuth2Option configuration section to the options that
 * the validator and request helper read.
 */
using IxvoLio.Abp.Wechat;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.IdentityServer.CarSiOAuth2;
[DependsOn(typeof(WechatDomainModule), typeof(IdentityServerDomainModule))]
public class AbpIdentityServerCarSiOAuth2Module : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        PreConfigure<IIdentityServerBuilder>(builder =>
        {
            builder.AddExtensionGrantValidator<CarSiOAuth2GrantValidator>();
        });
    }
    public override void ConfigureServices(ServiceConfigurationContext context)
    { 
        var section = context.Services.GetConfiguration().GetSection("CarSiOAuth2Option");
        Configure<CarSiOAuth2Option>(section);
    }
}
