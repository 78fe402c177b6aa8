// Stand-in for Volo.Abp.Identity (not served here): the user, an in-memory user store behind the
// framework's UserManager, and a security log that writes its entries to the log.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Caching;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;

namespace Volo.Abp.Identity
{
    public class IdentityUser
    {
        /// <summary>
        /// ABP's constructor also checks userName and email for null and sets normalized names and
        /// a new security stamp; this one only stores the four values.
        /// </summary>
        public IdentityUser(Guid id, string userName, string email, Guid? tenantId = null)
        {
            Id = id;
            UserName = userName;
            Email = email;
            TenantId = tenantId;
        }

        public Guid Id { get; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string? Name { get; set; }
        public Guid? TenantId { get; }
    }

    public class InMemoryUserStore : IUserSecurityStampStore<IdentityUser>
    {
        private readonly ConcurrentDictionary<Guid, IdentityUser> _users = new();
        private readonly ConcurrentDictionary<Guid, string?> _stamps = new();
        private readonly ConcurrentDictionary<Guid, string?> _normalizedNames = new();

        public Task<IdentityResult> CreateAsync(IdentityUser user, CancellationToken cancellationToken)
            => Task.FromResult(_users.TryAdd(user.Id, user) ? IdentityResult.Success : IdentityResult.Failed(new IdentityError { Description = "Duplicate id" }));
        /// <summary>
        /// Always succeeds and writes nothing; ABP's store saves through its repository and can
        /// fail on a concurrency conflict.
        /// </summary>
        public Task<IdentityResult> UpdateAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(IdentityResult.Success);
        public Task<IdentityResult> DeleteAsync(IdentityUser user, CancellationToken cancellationToken)
        {
            _users.TryRemove(user.Id, out _);
            _normalizedNames.TryRemove(user.Id, out _);
            return Task.FromResult(IdentityResult.Success);
        }
        public Task<IdentityUser?> FindByIdAsync(string userId, CancellationToken cancellationToken)
            => Task.FromResult(Guid.TryParse(userId, out var id) ? _users.GetValueOrDefault(id) : null);
        public Task<IdentityUser?> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
            => Task.FromResult(_users.Values.FirstOrDefault(u => _normalizedNames.GetValueOrDefault(u.Id) == normalizedUserName));
        public Task<string> GetUserIdAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.Id.ToString());
        public Task<string?> GetUserNameAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult<string?>(user.UserName);
        public Task SetUserNameAsync(IdentityUser user, string? userName, CancellationToken cancellationToken)
        {
            user.UserName = userName!;
            return Task.CompletedTask;
        }
        public Task<string?> GetNormalizedUserNameAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(_normalizedNames.GetValueOrDefault(user.Id));
        public Task SetNormalizedUserNameAsync(IdentityUser user, string? normalizedName, CancellationToken cancellationToken)
        {
            _normalizedNames[user.Id] = normalizedName;
            return Task.CompletedTask;
        }
        public Task SetSecurityStampAsync(IdentityUser user, string stamp, CancellationToken cancellationToken)
        {
            _stamps[user.Id] = stamp;
            return Task.CompletedTask;
        }
        public Task<string?> GetSecurityStampAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(_stamps.GetValueOrDefault(user.Id));
        public void Dispose() { }
    }

    public class IdentitySecurityLogContext
    {
        public string? Identity { get; set; }
        public string? Action { get; set; }
        public string? UserName { get; set; }
        public string? ClientId { get; set; }
    }

    public static class IdentitySecurityLogActionConsts
    {
        public const string LoginSucceeded = "LoginSucceeded";
    }

    public class IdentitySecurityLogManager(ILogger<IdentitySecurityLogManager> logger)
    {
        /// <summary>
        /// Only writes a log line; ABP's manager builds a security log entry and saves it.
        /// </summary>
        public virtual Task SaveAsync(IdentitySecurityLogContext context)
        {
            logger.LogInformation("Security log: {Identity} {Action} user {UserName} client {ClientId}", context.Identity, context.Action, context.UserName, context.ClientId);
            return Task.CompletedTask;
        }
    }

    [DependsOn(typeof(AbpCachingModule), typeof(AbpDistributedLockingAbstractionsModule), typeof(AbpGuidsModule))]
    public class AbpIdentityDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IUserStore<IdentityUser>, InMemoryUserStore>();
            context.Services.AddIdentityCore<IdentityUser>();
            context.Services.AddTransient<IdentitySecurityLogManager>();
        }
    }
}

namespace Microsoft.AspNetCore.Identity
{
    public static class AbpIdentityResultExtensions
    {
        public static void CheckErrors(this IdentityResult identityResult)
        {
            if (!identityResult.Succeeded)
            {
                // ABP throws its AbpIdentityResultException here; the stub throws a plain
                // AbpException with the descriptions joined by commas.
                throw new Volo.Abp.AbpException(string.Join(", ", identityResult.Errors.Select(e => e.Description)));
            }
        }
    }
}
