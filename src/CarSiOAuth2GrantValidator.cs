/*
 * Handles token requests for the carsi_oauth2 grant. It first checks that the request carries a
 * code and that each option is set, then asks the helper for the decrypted user attributes. It
 * maps the persistent uid to a local account, creating a user with a generated name on first
 * login, while holding a per-uid distributed lock. The link is stored in the user extension
 * repository under category carsioauth2. On success it sets the grant result with the local
 * subject and an optional tenant claim, writes a security log entry and renews the user's security
 * stamp.
 */
using IdentityModel;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer4;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Guids;
using Volo.Abp.Security.Claims;
using Volo.Abp.Identity;
using IxvoLio.Abp.Wechat;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace IxvoLio.Abp.IdentityServer.CarSiOAuth2;

/// <summary>
/// 基于代码的身份验证
/// </summary>
public class CarSiOAuth2GrantValidator 
    : IExtensionGrantValidator
{
    public IdentitySecurityLogManager IdentitySecurityLogManager { get; }
    private readonly UserManager<IdentityUser> _userManager;
    private readonly IGuidGenerator _generator;
    private readonly ILogger<CarSiOAuth2GrantValidator> _logger;
    /// <summary>
    /// Not read directly here; it is passed to the helper, which caches access tokens per client id
    /// and code.
    /// </summary>
    private readonly IDistributedCache<string> _distributedCache;
    private readonly IUserExtensionRepository _userExtensionRepository;
    /// <summary>
    /// Guards the find-or-create of a link for one persistent uid.
    /// </summary>
    private readonly IAbpDistributedLock _distributedLock;
    /// <summary>
    /// Holds the options value taken once at construction, so this instance reads the same settings
    /// on every request.
    /// </summary>
    private readonly CarSiOAuth2Option _options;
    public CarSiOAuth2GrantValidator(
        UserManager<IdentityUser> userManager,
        IdentitySecurityLogManager identitySecurityLogManager,
        IGuidGenerator generator,
        ILogger<CarSiOAuth2GrantValidator> logger,
        IDistributedCache<string> distributedCache,
        IOptions<CarSiOAuth2Option> options,
        IUserExtensionRepository userExtensionRepository,
        IAbpDistributedLock distributedLock)
    {
        IdentitySecurityLogManager = identitySecurityLogManager; 
        _userManager = userManager;
        _generator = generator;
        _logger = logger;
        _distributedCache = distributedCache;
        _userExtensionRepository = userExtensionRepository;
        _distributedLock = distributedLock;
        _options = options.Value;
    }

    public async Task ValidateAsync(ExtensionGrantValidationContext context)
    {
        // The code is read from the raw token request parameters, and a missing or blank value
        // ends validation before any remote call.
        var code = context.Request.Raw.Get("code");
        if (string.IsNullOrWhiteSpace(code))
        {
            _logger.LogInformation("Invalid grant type: code not found");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: code not found", null);
            return;
        }

        // The settings are checked in the order ClientId, ClientSecret, RedirectUri, Url,
        // PrivateKeyPath, and only the first blank one is named in the error.
        if (string.IsNullOrWhiteSpace(_options.ClientId))
        {
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: ClientId not found", null);
            return;
        }
        if (string.IsNullOrWhiteSpace(_options.ClientSecret))
        {
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: ClientSecret not found", null);
            return;
        }
        if (string.IsNullOrWhiteSpace(_options.RedirectUri))
        {
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: RedirectUri not found", null);
            return;
        }
        if (string.IsNullOrWhiteSpace(_options.Url))
        {
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: Url not found", null);
            return;
        }
        if (string.IsNullOrWhiteSpace(_options.PrivateKeyPath))
        {
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: PrivateKeyPath not found", null);
            return;
        }


        // The helper returns the decrypted attributes only when the remote answer held both
        // carsi-affiliation and carsi-persistent-uid. Otherwise it returns an empty dictionary,
        // which falls through to the refusal in the else branch below.
        var res = await CarSiOAuth2RequestHelper.GetUserInfoAsync(_distributedCache,_logger,code,_options);

        // pkid is the decrypted persistent uid and is the key that ties the remote identity to a
        // local account.
        if (res.ContainsKey("carsi-affiliation") && res.TryGetValue("carsi-persistent-uid",out var pkid))
        {
            // The lock key is per persistent uid, so two logins for the same person cannot both
            // create an account and link; a login that cannot get the lock in time is refused.
            await using var handle = await _distributedLock.TryAcquireAsync($"CarSiOAuth2GrantValidator_{pkid}", TimeSpan.FromSeconds(10));
            if (handle == null)
            {
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: another login for this user is in progress", null);
                return;
            }
            // The match requires both this PkId and the carsioauth2 category, so the same PkId
            // stored under another category is not treated as a link.
            var userExtension = await _userExtensionRepository.FindAsync(x => x.PkId.Equals(pkid) && x.PkCategoryName.Equals("carsioauth2"));
            if (userExtension == null)
            {
                // On a first login, the id, user name and Name all come from one generated Guid.
                // For example, its 36-character string loses four dashes and becomes a
                // 32-character name, and the email is that name plus @default.io.
                var id = _generator.Create();
                var name = id.ToString().Replace("-","");
                var user = new IdentityUser(id,name,name+"@default.io")
                {
                    Name = name
                };
                // The user is created without a password. If Identity rejects it, the joined error
                // descriptions go into the result and no link row is written.
                var createResult = await _userManager.CreateAsync(user);
                if (!createResult.Succeeded)
                {
                    _logger.LogInformation("Create user error");
                    context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Create user error" + string.Join(",",createResult.Errors.Select(x=>x.Description)), null);
                    return;
                }

                // The link is inserted only after the user exists, so a rejected creation leaves
                // no link to a missing account.
                await _userExtensionRepository.InsertAsync(new UserExtension(){UserId = id,PkId = pkid,PkCategoryName = "carsioauth2"});
                // The success result is set before the stamp update. CheckErrors then turns a
                // failed update into an exception even though the result is already filled.
                await SetSuccessResultAsync(context,user);
                
                (await _userManager.UpdateSecurityStampAsync(user)).CheckErrors(); 
                return;
            }

            // For a returning user, the account is loaded by the stored UserId. If no user is
            // found, the grant is refused and the link row stays as it is.
            var existingUser = await _userManager.FindByIdAsync(userExtension.UserId.ToString());
            if (existingUser == null)
            {
                _logger.LogInformation($"carsi获取用户信息失败，userid={userExtension.UserId}");
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,$"carsi获取用户信息失败，userid={userExtension.UserId}", null);
                
            }
            else
            {
                await SetSuccessResultAsync(context,existingUser);
                (await _userManager.UpdateSecurityStampAsync(existingUser)).CheckErrors();
            }
        }
        else
        {
            // Reached when the helper returned an empty dictionary, because the remote answer
            // lacked one of the two attributes.
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: info not found carsi-affiliation or carsi-persistent-uid", null);
        }
    }
    /// <summary>
    /// 校验授权成功
    /// </summary>
    /// <param name="context"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    protected virtual async Task SetSuccessResultAsync(ExtensionGrantValidationContext context,IdentityUser  user)
    {
        //get user's id
        var sub = await _userManager.GetUserIdAsync(user);

        _logger.LogInformation("Credentials validated for username: {username}", user.UserName);

        // The extra claims start empty. AddCustomClaimsAsync may add the tenant id, and derived
        // classes can override it to add more.
        var additionalClaims = new List<Claim>();
        await AddCustomClaimsAsync(additionalClaims, user);

        // The subject is the local user id, not the remote uid. The method is recorded as otp and
        // the provider as local.
        context.Result = new GrantValidationResult(
            subject: sub,
            authenticationMethod: "otp",
            claims: additionalClaims.ToArray(), identityProvider: "local");
        // The log entry's client id comes from FindClientIdAsync, so it can be null when the
        // request has no resolved client.
        await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext()
        {
            Identity = IxvoLio.Abp.Identity.IdentitySecurityLogIdentityConsts.CarSiOAuth2,
            Action = IdentitySecurityLogActionConsts.LoginSucceeded,
            UserName = user.UserName,
            ClientId = await FindClientIdAsync(context),
        });
    }

    /// <summary>
    /// 获取客户端标识
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    protected virtual Task<string> FindClientIdAsync(ExtensionGrantValidationContext context)
    {
        // The null-conditional chain yields null when either Request or Client is absent, instead
        // of throwing.
        return Task.FromResult(context.Request?.Client?.ClientId);
    }
    /// <summary>
    /// 添加自定义声明
    /// </summary>
    /// <param name="customClaims"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    protected virtual Task AddCustomClaimsAsync(List<Claim> customClaims, [NotNull] IdentityUser user)
    {
        // Users without a TenantId get no tenant claim, so only tenant users carry one in their
        // tokens.
        if (user.TenantId != null)
        {
            customClaims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId?.ToString()));
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// 启用授权类型
    /// </summary>
    public string GrantType => "carsi_oauth2";
}
