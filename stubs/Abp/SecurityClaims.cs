// Stand-in for Volo.Abp.Security (not served here): the claim type names.
namespace Volo.Abp.Security.Claims;

public static class AbpClaimTypes
{
    public static string TenantId { get; set; } = "tenantid";
}
