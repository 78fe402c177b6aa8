// Stand-in for Volo.Abp.Caching (not served here): a typed cache handing on to the framework's
// IDistributedCache, kept in memory.
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem>
{
    Task<TCacheItem?> GetAsync(string key);
    Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options);
    Task RemoveAsync(string key);
}

public class DistributedCache<TCacheItem>(IDistributedCache cache) : IDistributedCache<TCacheItem>
{
    private static string Key(string key) => $"{typeof(TCacheItem).FullName}:{key}";

    /// <summary>
    /// Store errors reach the caller here; ABP's cache hides them by default and gives the default
    /// value.
    /// </summary>
    public async Task<TCacheItem?> GetAsync(string key)
    {
        var bytes = await cache.GetAsync(Key(key));
        return bytes == null ? default : JsonSerializer.Deserialize<TCacheItem>(bytes);
    }

    public Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options)
        => cache.SetAsync(Key(key), JsonSerializer.SerializeToUtf8Bytes(value), options);

    public Task RemoveAsync(string key) => cache.RemoveAsync(Key(key));
}

public class AbpCachingModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddDistributedMemoryCache();
        context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
    }
}
