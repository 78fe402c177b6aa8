using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace IxvoLio.Abp.Wechat;

/// <summary>
/// Keeps the link rows in memory for the life of the process.
/// </summary>
public class UserExtensionRepository : IUserExtensionRepository
{
    private readonly ConcurrentQueue<UserExtension> _rows = new();

    public Task<UserExtension?> FindAsync(Expression<Func<UserExtension, bool>> predicate)
        => Task.FromResult(_rows.FirstOrDefault(predicate.Compile()));

    public Task InsertAsync(UserExtension entity)
    {
        _rows.Enqueue(entity);
        return Task.CompletedTask;
    }
}
