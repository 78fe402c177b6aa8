namespace IxvoLio.Abp.Wechat;

/// <summary>
/// Links a local user to the id that an outside provider gives the person.
/// </summary>
public class UserExtension
{
    public Guid UserId { get; set; }
    public string PkId { get; set; } = "";
    public string PkCategoryName { get; set; } = "";
}
