using System.Collections.Specialized;
using System.Security.Cryptography;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using IxvoLio.Abp.IdentityServer.CarSiOAuth2;
using IxvoLio.Abp.Wechat;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Modularity;
using Xunit;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace Security.Tests;

[DependsOn(typeof(AbpIdentityServerCarSiOAuth2Module))]
public class TestModule : AbpModule;

public class CarSiOAuth2Tests
{
    /// <summary>
    /// Created empty when the class loads; StartCarSiAsync writes the private key into it, and
    /// SettingsAsync awaits that start before handing out this path.
    /// </summary>
    private static readonly string PrivateKeyPath = Path.GetTempFileName();
    /// <summary>
    /// Lazy in its default thread-safe mode runs StartCarSiAsync once, so concurrent tests await
    /// the same Task and share one service.
    /// </summary>
    private static readonly Lazy<Task<string>> CarSiUrl = new(StartCarSiAsync);
    private static readonly HttpClient Http = new();

    // The CARSI stand-in on a loopback port, with a key pair made here.
    private static async Task<string> StartCarSiAsync()
    {
        // With 2048 bits and PKCS#1 v1.5 padding, each encrypted attribute can be at most 256 - 11
        // = 245 UTF-8 bytes.
        using var rsa = RSA.Create(2048);
        File.WriteAllText(PrivateKeyPath, rsa.ExportRSAPrivateKeyPem());
        var publicKeyPath = Path.GetTempFileName();
        File.WriteAllText(publicKeyPath, rsa.ExportSubjectPublicKeyInfoPem());
        // Port 0 lets the system choose a free port; ClientId and ClientSecret match those
        // SettingsAsync gives the module.
        var app = CarSiStandIn.Build(["--urls", "http://127.0.0.1:0", "--ClientId", "client", "--ClientSecret", "secret", "--PublicKeyPath", publicKeyPath]);
        await app.StartAsync();
        return app.Urls.First();
    }

    private static async Task<Dictionary<string, string?>> SettingsAsync() => new()
    {
        ["CarSiOAuth2Option:ClientId"] = "client",
        ["CarSiOAuth2Option:ClientSecret"] = "secret",
        ["CarSiOAuth2Option:RedirectUri"] = "http://127.0.0.1/signin",
        ["CarSiOAuth2Option:Url"] = await CarSiUrl.Value,
        ["CarSiOAuth2Option:PrivateKeyPath"] = PrivateKeyPath
    };

    /// <summary>
    /// Plays the person signing in: each call yields a fresh code for uid with affiliation staff,
    /// which the token endpoint accepts once.
    /// </summary>
    private static async Task<string> SignInAtCarSiAsync(string uid)
        => await Http.GetStringAsync($"{await CarSiUrl.Value}/api/authorize?uid={uid}&affiliation=staff");

    private static IServiceProvider Start(Dictionary<string, string?> settings)
    {
        settings["Abp:Telemetry:IsEnabled"] = "false";
        var services = new ServiceCollection();
        // Registered as an instance before AddApplication, since modules read the configuration
        // while their services are configured.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        var application = services.AddApplication<TestModule>();
        var provider = services.BuildServiceProvider();
        application.Initialize(provider);
        return provider.CreateScope().ServiceProvider;
    }

    private static async Task<GrantValidationResult> ValidateAsync(IServiceProvider provider, string? code)
    {
        // Single throws unless exactly one validator has the grant type carsi_oauth2.
        var validator = provider.GetServices<IExtensionGrantValidator>().Single(v => v.GrantType == "carsi_oauth2");
        var context = new ExtensionGrantValidationContext
        {
            Request = new ValidatedTokenRequest { Raw = new NameValueCollection { ["code"] = code }, Client = new Client { ClientId = "app" } }
        };
        await validator.ValidateAsync(context);
        return context.Result;
    }

    [Fact]
    public void Module_registers_the_grant_and_binds_its_options()
    {
        var provider = Start(new() { ["CarSiOAuth2Option:ClientId"] = "client", ["CarSiOAuth2Option:Url"] = "http://127.0.0.1:1" });

        Assert.Contains(provider.GetServices<IExtensionGrantValidator>(), v => v.GrantType == "carsi_oauth2");
        var options = provider.GetRequiredService<IOptions<CarSiOAuth2Option>>().Value;
        Assert.Equal("client", options.ClientId);
        Assert.Equal("http://127.0.0.1:1", options.Url);
    }

    [Fact]
    public async Task First_code_creates_a_linked_user_and_later_codes_sign_in_the_same_user()
    {
        var provider = Start(await SettingsAsync());

        var first = await ValidateAsync(provider, await SignInAtCarSiAsync("uid-a"));

        Assert.False(first.IsError, first.ErrorDescription);
        var sub = first.Subject.FindFirst("sub")!.Value;
        Assert.Equal("local", first.Subject.FindFirst("idp")!.Value);
        var user = await provider.GetRequiredService<UserManager<IdentityUser>>().FindByIdAsync(sub);
        // The new user's name is its id in N format, 32 hex digits without dashes.
        Assert.Equal(Guid.Parse(sub).ToString("N"), user!.UserName);
        var link = await provider.GetRequiredService<IUserExtensionRepository>().FindAsync(x => x.PkId == "uid-a");
        // The link ties the CARSI uid to the new user under the category carsioauth2.
        Assert.Equal((user.Id, "carsioauth2"), (link!.UserId, link.PkCategoryName));

        var second = await ValidateAsync(provider, await SignInAtCarSiAsync("uid-a"));
        // The second code finds the link, so no new user is made and the subject stays the same.
        Assert.Equal(sub, second.Subject.FindFirst("sub")!.Value);

        // A login for a uid whose lock another login holds waits for it instead of going on without it.
        var held = await provider.GetRequiredService<IAbpDistributedLock>().TryAcquireAsync("CarSiOAuth2GrantValidator_uid-l");
        var waiting = ValidateAsync(provider, await SignInAtCarSiAsync("uid-l"));
        // The delay winning shows the validation is still blocked after 2000 ms.
        Assert.NotSame(waiting, await Task.WhenAny(waiting, Task.Delay(2000)));
        await held!.DisposeAsync();
        // Once the handle is released, the waiting validation takes the lock and succeeds.
        Assert.False((await waiting).IsError);
    }

    [Fact]
    public async Task A_tenant_user_gets_the_tenant_claim()
    {
        var provider = Start(await SettingsAsync());
        var tenantId = Guid.NewGuid();
        var user = new IdentityUser(Guid.NewGuid(), "tenantuser", "tenantuser@default.io", tenantId);
        await provider.GetRequiredService<UserManager<IdentityUser>>().CreateAsync(user);
        // The link is made in advance, so validation signs in this existing tenant user instead of
        // creating one.
        await provider.GetRequiredService<IUserExtensionRepository>().InsertAsync(new UserExtension { UserId = user.Id, PkId = "uid-t", PkCategoryName = "carsioauth2" });

        var result = await ValidateAsync(provider, await SignInAtCarSiAsync("uid-t"));

        Assert.Equal(user.Id.ToString(), result.Subject.FindFirst("sub")!.Value);
        Assert.Equal(tenantId.ToString(), result.Subject.FindFirst("tenantid")!.Value);
    }

    [Fact]
    public async Task Refusals_give_invalid_grant_with_the_reason()
    {
        async Task Refused(IServiceProvider provider, string? code, string reason)
        {
            var result = await ValidateAsync(provider, code);
            Assert.Equal(("invalid_grant", reason), (result.Error, result.ErrorDescription));
        }
        var provider = Start(await SettingsAsync());
        await Refused(provider, null, "Invalid grant type: code not found");
        await Refused(provider, "unknown", "Invalid grant type: info not found carsi-affiliation or carsi-persistent-uid");

        // Each blank setting is refused before the code reaches the service, which still takes it later.
        var code = await SignInAtCarSiAsync("uid-r");
        foreach (var name in new[] { "ClientId", "ClientSecret", "RedirectUri", "Url", "PrivateKeyPath" })
        {
            var settings = await SettingsAsync();
            settings[$"CarSiOAuth2Option:{name}"] = " ";
            await Refused(Start(settings), code, $"Invalid grant type: {name} not found");
        }
        // The full settings still accept the code, so none of the five refusals spent it.
        var sub = (await ValidateAsync(provider, code)).Subject.FindFirst("sub")!.Value;

        var userManager = provider.GetRequiredService<UserManager<IdentityUser>>();
        await userManager.DeleteAsync((await userManager.FindByIdAsync(sub))!);
        // The link still names the deleted user, so the new sign-in is refused with a message
        // ending in that id.
        await Refused(provider, await SignInAtCarSiAsync("uid-r"), $"carsi获取用户信息失败，userid={sub}");
    }

    [Fact]
    public async Task User_info_is_decrypted_and_a_repeated_code_reuses_the_cached_token()
    {
        var provider = Start(await SettingsAsync());
        var cache = provider.GetRequiredService<IDistributedCache<string>>();
        var options = provider.GetRequiredService<IOptions<CarSiOAuth2Option>>().Value;
        var code = await SignInAtCarSiAsync("uid-i");
        var expected = new Dictionary<string, string> { ["carsi-affiliation"] = "staff", ["carsi-persistent-uid"] = "uid-i" };

        Assert.Equal(expected, await CarSiOAuth2RequestHelper.GetUserInfoAsync(cache, NullLogger.Instance, code, options));
        Assert.Equal(expected, await CarSiOAuth2RequestHelper.GetUserInfoAsync(cache, NullLogger.Instance, code, options));
    }
}
