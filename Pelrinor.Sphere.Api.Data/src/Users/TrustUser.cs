using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Users;

/// <summary>
/// Holds a user together with a flag saying whether that user can sign documents.
/// </summary>
public class TrustUser
{
    public SecUser User { get; set; }

    /// <summary>
    /// Может подписывать дыкументы
    /// </summary>
    public bool CanSignDocs { get; set; }
}
