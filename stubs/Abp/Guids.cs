// Stand-in for Volo.Abp.Guids (not served here): new ids.
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Guids;

public interface IGuidGenerator
{
    Guid Create();
}

public class SimpleGuidGenerator : IGuidGenerator
{
    /// <summary>
    /// Random ids; ABP's default generator makes sequential ones.
    /// </summary>
    public Guid Create() => Guid.NewGuid();
}

public class AbpGuidsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<IGuidGenerator, SimpleGuidGenerator>();
    }
}
