// Stand-in for Volo.Abp.DistributedLocking (not served here): an in-process lock per name.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.DistributedLocking;

public interface IAbpDistributedLock
{
    Task<IAsyncDisposable?> TryAcquireAsync(string name, TimeSpan timeout = default);
}

public class LocalAbpDistributedLock : IAbpDistributedLock
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    /// <summary>
    /// A blank name is taken here, while ABP's lock throws on a blank name.
    /// </summary>
    public async Task<IAsyncDisposable?> TryAcquireAsync(string name, TimeSpan timeout = default)
    {
        var semaphore = _locks.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
        return await semaphore.WaitAsync(timeout) ? new Handle(semaphore) : null;
    }

    private sealed class Handle(SemaphoreSlim semaphore) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            semaphore.Release();
            return ValueTask.CompletedTask;
        }
    }
}

public class AbpDistributedLockingAbstractionsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddSingleton<IAbpDistributedLock, LocalAbpDistributedLock>();
    }
}
