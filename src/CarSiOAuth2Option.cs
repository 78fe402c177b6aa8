/*
 * Settings bound from the CarSiOAuth2Option section; the validator refuses requests while any is
 * blank.
 */
namespace IxvoLio.Abp.IdentityServer.CarSiOAuth2;

public class CarSiOAuth2Option
{
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? RedirectUri { get; set; }
    public string? Url { get; set; }
    public string? PrivateKeyPath { get; set; }
}
