namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

public partial class AsppRepository {
}
