/*
 * Shape of the token endpoint's JSON answer; only access_token is read.
 */
namespace IxvoLio.Abp.IdentityServer.CarSiOAuth2;

public class CarSiOAuth2TokenResponse
{
    public string access_token { get; set; }
    public string refresh_token { get; set; }
    public int expires_in { get; set; }
}
