/*
 * Entry keyed by a non-nullable Uid with a required Name, optional folder and type, content text,
 * and an author and an editor each paired with a date.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class Faq
{
    public Guid Uid { get; set; }

    public string Name { get; set; } = null!;

    public Guid? FolderUid { get; set; }

    public int? Type { get; set; }

    public string? Content { get; set; }

    public Guid? AuthorUid { get; set; }

    public DateTime? CreateDate { get; set; }

    public Guid? EditorUid { get; set; }

    public DateTime? EditDate { get; set; }
}
