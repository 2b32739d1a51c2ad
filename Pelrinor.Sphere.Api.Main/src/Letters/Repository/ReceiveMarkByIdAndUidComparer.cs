using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

/// <summary>
/// Отметки о получении письма равны, когда у них одни и те же Id и Uid (новая отметка - с Id 0)
/// </summary>
public class ReceiveMarkByIdAndUidComparer : IEqualityComparer<DocLetterReceiveMark>
{
    public bool Equals(DocLetterReceiveMark x, DocLetterReceiveMark y) =>
        ReferenceEquals(x, y) || x is not null && y is not null && x.Id == y.Id && x.Uid == y.Uid;

    public int GetHashCode(DocLetterReceiveMark obj) => HashCode.Combine(obj.Id, obj.Uid);
}
