/*
 * Defines one shared string constant whose value equals its name.
 */
namespace IxvoLio.Abp.Identity;

public static class IdentitySecurityLogIdentityConsts
{
    public const string CarSiOAuth2 = "CarSiOAuth2";
}
