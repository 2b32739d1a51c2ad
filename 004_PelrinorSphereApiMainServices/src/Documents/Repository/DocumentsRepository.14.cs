namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository;

public partial class DocumentsRepository
{
}
