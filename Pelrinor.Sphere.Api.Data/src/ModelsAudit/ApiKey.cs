namespace Pelrinor.Sphere.Api.Data.ModelsAudit;

/// <summary>
/// A named API key record.
/// </summary>
public class ApiKey
{
    public int Id { get; set; }
    public string FriendlyName { get; set; }

    public string Key { get; set; }
}
