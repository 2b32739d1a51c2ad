/*
 * Fills a batch of letter view rows in place with participants, receive marks and, when a user is
 * given, that user's favourite flag. Two joined no-tracking queries fetch participant and
 * receive-mark rows for the letters whose Uid matches a row's VersUid, and a third optional query
 * fetches favourite object uids matching row Uids. Results are grouped into dictionaries by letter
 * uid, then each row is looked up and its properties set. The single-document overload wraps the
 * row in an array and returns its first element.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

public partial class LettersRepository
{
    public async Task<IEnumerable<DocLetterView>?> JoinLettersWithParticipantsAsync(IEnumerable<DocLetterView>? docs,
        CancellationToken ct, Guid? isFavoritesForUser = null)
    {
        // Null or empty input is returned unchanged with no database access. Since docs is
        // enumerated several times, edits persist only if each pass yields the same objects.
        if (docs is null || !docs.Any()) return docs;

        // Only composed here; it runs at the favourites step, narrowed to the given rows.
        IQueryable<Favourites>? favoritesQuery = null;
        if (isFavoritesForUser is not null)
        {
            favoritesQuery = _sphereContext.Favourites.AsNoTracking()
                .Where(x => x.UserUid == isFavoritesForUser && x.ObjType == 1);
        }

        var versUids = docs.Select(x => x.VersUid).ToArray();

        var participantsWithLetters = await _sphereContext.DocLetter
            .AsNoTracking()
            .Join(_sphereContext.DocLetterParticipantView.AsNoTracking(),
                letter => letter.Uid,
                participant => participant.LetterUid,
                (letter, participant) => new { letter, participant })
            .Where(x => versUids.Contains(x.letter.Uid))
            .Select(x => x.participant)
            .ToArrayAsync(ct);

        // Keyed by letter uid so each row finds its own participants with one dictionary lookup.
        var participantsByLetter = participantsWithLetters
            .GroupBy(x => x.LetterUid.GetValueOrDefault())
            .Select(x => new { Key = x.Key, Elems = x })
            .ToDictionary(x => x.Key, x => x.Elems);

        // Checks cancellation between queries, since the queries get ct but these in-memory steps
        // do not.
        ct.ThrowIfCancellationRequested();

        var idsWithLetters = await _sphereContext.DocLetter
            .AsNoTracking()
            .Join(_sphereContext.DocLetterReceiveMarkView.AsNoTracking(),
                letter => letter.Uid,
                receiveMark => receiveMark.LetterUid,
                (letter, receiveMark) => new { letter, receiveMark })
            .Where(x => versUids.Contains(x.letter.Uid))
            .Select(x => x.receiveMark)
            .ToArrayAsync(ct);

        var receiveMarkByLetter = idsWithLetters
            .GroupBy(x => x.LetterUid.GetValueOrDefault())
            .Select(x => new { Key = x.Key, Elems = x })
            .ToDictionary(x => x.Key, x => x.Elems);

        ct.ThrowIfCancellationRequested();

        // Stays null when no user is given, so the loop leaves IsFavorite untouched.
        Guid[]? favoriteUids = favoritesQuery is null
            ? null
            : await favoritesQuery
                .Where(x => docs.Select(d => d.Uid).Contains(x.ObjUid))
                .Select(x => x.ObjUid.GetValueOrDefault()).Distinct().ToArrayAsync(ct);

        var favoritesUidSet = favoriteUids is null ? null : new HashSet<Guid>(favoriteUids);

        ct.ThrowIfCancellationRequested();

        foreach (var doc in docs)
        {
            ct.ThrowIfCancellationRequested();
            if (participantsByLetter.ContainsKey(doc.VersUid.GetValueOrDefault()))
            {
                var participantsByLetterUid = participantsByLetter[doc.VersUid.GetValueOrDefault()];

                // If several participants have role 1, the first one in query order is taken.
                doc.Sender = participantsByLetterUid.FirstOrDefault(x => x.RoleTypeId == 1);

                doc.Receivers = participantsByLetterUid.Where(x => x.RoleTypeId == 2).ToList();

                doc.Approvers = participantsByLetterUid.Where(x => x.RoleTypeId == 4).ToList();
            }

            if (receiveMarkByLetter.ContainsKey(doc.VersUid.GetValueOrDefault()))
            {
                var receiveMarkByLetterUid = receiveMarkByLetter[doc.VersUid.GetValueOrDefault()];
                doc.ReceiveMarks = receiveMarkByLetterUid.ToList();
            }

            if (favoritesUidSet is not null)
            {
                // IsFavorite is only ever set to true here; a row that is not a favourite keeps
                // its prior value.
                if (favoritesUidSet.Contains(doc.Uid.GetValueOrDefault()))
                {
                    doc.IsFavorite = true;
                }
            }
        }

        return docs;
    }

    /// <summary>
    /// Заполнение доп данных для писем: участники, отметки о получении, избранное пользователя
    /// </summary>
    public Task<IEnumerable<DocLetterView>?> FillLetterData(IEnumerable<DocLetterView>? docs, CancellationToken ct,
        Guid? userUid = null) => JoinLettersWithParticipantsAsync(docs, ct, userUid);

    /// <summary>
    /// The null-forgiving operator holds because a one-element array is non-empty and is returned
    /// as is.
    /// </summary>
    private async Task<DocLetterView?> FillLetterData(DocLetterView? doc, CancellationToken ct, Guid? userUid = null) =>
        doc is null ? null : (await JoinLettersWithParticipantsAsync(new[] { doc }, ct, userUid))!.First();
}
