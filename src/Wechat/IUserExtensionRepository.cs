/*
 * Contract for finding a user link by a predicate and adding new links.
 */
using System.Linq.Expressions;

namespace IxvoLio.Abp.Wechat;

public interface IUserExtensionRepository
{
    Task<UserExtension?> FindAsync(Expression<Func<UserExtension, bool>> predicate);
    Task InsertAsync(UserExtension entity);
}
