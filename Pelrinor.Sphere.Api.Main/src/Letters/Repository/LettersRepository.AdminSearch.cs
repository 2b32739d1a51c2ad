/*
 * Searches letters for an administrative list by building one SQL query as text, running it
 * through Entity Framework Core and passing the rows to FillLetterData for completion. GetLetters
 * appends conditions in a fixed order: publication state, the people-level condition from
 * CreatePeopleLevelFilter, an optional send/receive period, a text search over the chosen fields,
 * and an optional newest-first limit. The search text goes in as the positional parameters {0} and
 * {1}. Any exception is logged and becomes a null result.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class LettersRepository
{

    /// <summary>
    /// Returns the filled letters, or null when building, running or filling fails; a search with
    /// no matches hands an empty array to FillLetterData.
    /// </summary>
    public async Task<IEnumerable<DocLetterView>?> GetLetters(DocLetterAdminFilter filter, CancellationToken ct)
    {
        try
        {
            // When no search field is chosen, every field is searched. The flag is set on the
            // caller's filter object, so it stays set after the call, and it ensures that at least
            // one OR group is written below.
            if (!filter.SearchInAll
                && !filter.SearchInAuthors
                && !filter.SearchInBSO
                && !filter.SearchInComments
                && !filter.SearchInHeaders
                && !filter.SearchInNums
                && !filter.SearchInPreparers
                && !filter.SearchInSendersReceivers)
                filter.SearchInAll = true;

            // The left joins can yield one row per participant and receive mark, so the rows are
            // made distinct to return each letter once.
            var query = new StringBuilder("SELECT DISTINCT doc_letter_view.* " +
                                          "FROM doc_letter_view " +
                                          "LEFT JOIN doc_letter_participant ON doc_letter_participant.letter_uid = doc_letter_view.vers_uid " +
                                          "LEFT JOIN doc_letter_receive_mark ON doc_letter_receive_mark.letter_uid = doc_letter_view.vers_uid " +
                                          "WHERE TRUE ");
            // Stays empty when there is no search string; no placeholders are written then, so
            // FromSqlRaw needs no values.
            var parameters = new List<object>();

            // With both flags set or both cleared, publication state is not filtered.
            if (filter.SearchInPubs && !filter.SearchInNotPubs)
                query.AppendLine("AND is_ready = TRUE ");
            else if (!filter.SearchInPubs && filter.SearchInNotPubs)
                query.AppendLine(" AND is_ready = FALSE ");

            // The AND is written first, so CreatePeopleLevelFilter must return a complete
            // condition.
            query.AppendLine("AND ");
            query.AppendLine(CreatePeopleLevelFilter(filter.PeopleLevelSearching));

            var periodStart = filter.PeriodDates.Start?.ToString("yyyy-MM-dd");
            // The format keeps only the date, and one day is added so the exclusive < bound still
            // covers the whole End day, including times late on that day.
            var periodEnd = filter.PeriodDates.End?.AddDays(1).ToString("yyyy-MM-dd");
            if (filter.PeriodDates.Start != null && filter.PeriodDates.End != null)
            {
                // A letter matches when its send date or any of its receive-mark dates falls
                // between the start date and the day after End.
                query.AppendLine($"AND (((doc_letter_view.date_send >= ('{periodStart}')) " +
                                 $"AND (doc_letter_view.date_send < ('{periodEnd}'))) " +
                                 $"OR ((doc_letter_receive_mark.date_receive >= ('{periodStart}')) " +
                                 $"AND (doc_letter_receive_mark.date_receive < ('{periodEnd}')))) ");

            }
            else if (filter.PeriodDates.Start != null && filter.PeriodDates.End == null)
            {
                // With only a start, either date on or after the start matches.
                query.AppendLine($"AND ((doc_letter_receive_mark.date_receive >= ('{periodStart}')) " +
                                 $"OR (doc_letter_view.date_send >= ('{periodStart}'))) ");

            }
            else if (filter.PeriodDates.Start == null && filter.PeriodDates.End != null)
            {
                // With only an end, either date before the day after End matches.
                query.AppendLine($"AND ((doc_letter_receive_mark.date_receive < ('{periodEnd}')) " +
                                $"OR doc_letter_view.date_send < ('{periodEnd}')) ");
            }

            //Создание запроса на основе выбранных параметров
            if (!string.IsNullOrWhiteSpace(filter.SearchString))
            {
                // The chosen field groups are joined by OR inside this bracket, so a letter
                // matches when any one field matches.
                query.AppendLine("AND ( ");
                parameters.Add(filter.SearchString);
                // Parameter order matters: {0} is the text as typed, and {1} is the trimmed text
                // used only for the number and BSO fields. For example, " 123 " is compared as
                // "123" against numbers but with its spaces against names and comments.
                parameters.Add(filter.SearchString.Trim());
                // prevAdded makes the first group open with a plain bracket and each later one
                // with OR, so the OR chain never starts with an OR.
                var prevAdded = false;
                if (filter.SearchInAll || filter.SearchInHeaders)
                {
                    prevAdded = true;
                    query.AppendLine("( ");
                    // Exact mode compares with =; otherwise ILIKE with % on both sides matches the
                    // text anywhere in the field, ignoring case.
                    if (filter.IsExactly)
                        query.AppendLine("name = {0} ");
                    else
                        query.AppendLine("name ILIKE '%' || {0} || '%' ");
                    query.AppendLine(") ");
                }

                if (filter.SearchInAll || filter.SearchInComments)
                {
                    if (prevAdded)
                        query.AppendLine("OR ( ");
                    else
                    {
                        prevAdded = true;
                        query.AppendLine("( ");
                    }

                    if (filter.IsExactly)
                    {
                        // Both the letter comment and the version comment are checked.
                        query.AppendLine("comment ={0} ");
                        query.AppendLine("OR vers_comment = {0} ");
                    }
                    else
                    {
                        query.AppendLine("comment ILIKE '%' || {0} || '%' ");
                        query.AppendLine("OR vers_comment ILIKE '%' || {0} || '%' ");
                    }
                    query.AppendLine(") ");
                }

                if (filter.SearchInAll || filter.SearchInNums)
                {
                    if (prevAdded)
                        query.AppendLine("OR ( ");
                    else
                    {
                        prevAdded = true;
                        query.AppendLine("( ");
                    }

                    if (filter.IsExactly)
                    {
                        // The receive number comes from the joined receive marks and the send
                        // number from the view, so either number can match.
                        query.AppendLine(
                            "doc_letter_receive_mark.number_receive = {1} ");
                        query.AppendLine("OR doc_letter_view.number_send = {1} ");
                    }
                    else
                    {
                        query.AppendLine(
                            "doc_letter_receive_mark.number_receive ILIKE '%' || {1} || '%' ");
                        query.AppendLine("OR doc_letter_view.number_send ILIKE '%' || {1} || '%' ");
                    }
                    query.AppendLine(") ");
                }

                if (filter.SearchInAll || filter.SearchInSendersReceivers)
                {
                    if (prevAdded)
                        query.AppendLine("OR ( ");
                    else
                    {
                        prevAdded = true;
                        query.AppendLine("( ");
                    }

                    // The bitwise test passes when role_type_id has no bits outside the
                    // SenderReceiver value, so a participant whose role is made only of those bits
                    // is searched by name.
                    query.AppendLine(
                        $"(doc_letter_participant.role_type_id & {(int)LetterParticipantType.SenderReceiver} = doc_letter_participant.role_type_id ");
                    if (filter.IsExactly)
                        query.AppendLine(
                            "AND doc_letter_participant.employee_name = {0}) ");
                    else
                        query.AppendLine(
                            "AND doc_letter_participant.employee_name ILIKE '%' || {0} || '%') ");
                    query.AppendLine(") ");
                }

                if (filter.SearchInAll || filter.SearchInPreparers)
                {
                    if (prevAdded)
                        query.AppendLine("OR ( ");
                    else
                    {
                        prevAdded = true;
                        query.AppendLine("( ");
                    }

                    if (filter.IsExactly)
                        query.AppendLine(
                            "doc_letter_view.preparer_user_name = {0} ");
                    else
                        query.AppendLine(
                            "doc_letter_view.preparer_user_name ILIKE '%' || {0} || '%' ");
                    query.AppendLine(") ");
                }

                if (filter.SearchInAll || filter.SearchInAuthors)
                {
                    if (prevAdded)
                        query.AppendLine("OR ( ");
                    else
                    {
                        prevAdded = true;
                        query.AppendLine("( ");
                    }

                    if (filter.IsExactly)
                        query.AppendLine(
                            "doc_letter_view.author_name = {0} ");
                    else
                        query.AppendLine(
                            "doc_letter_view.author_name ILIKE '%' || {0} || '%' ");
                    query.AppendLine(") ");
                }

                if (filter.SearchInAll || filter.SearchInBSO)
                {
                    if (prevAdded)
                        query.AppendLine("OR ( ");
                    else
                    {
                        prevAdded = true;
                        query.AppendLine("( ");
                    }

                    // Unlike the sender/receiver test, the BSO number is only searched on
                    // participants whose role equals BSOSender exactly.
                    if (filter.IsExactly)
                        query.AppendLine(
                            $"(doc_letter_participant.role_type_id = {(int)LetterParticipantType.BSOSender} " +
                            "AND doc_letter_participant.bso_num = {1}) ");
                    else
                        query.AppendLine(
                            $"(doc_letter_participant.role_type_id = {(int)LetterParticipantType.BSOSender} " +
                            "AND doc_letter_participant.bso_num ILIKE '%' || {1} || '%') ");
                    query.AppendLine(") ");
                }

                // Closes the bracket that holds the OR groups.
                if (prevAdded)
                    query.AppendLine(") ");
                else
                    query.AppendLine("TRUE) ");
            }

            // Ordering is added only with a positive limit, so a search without a limit returns
            // rows in whatever order the database gives.
            if (filter.Limit > 0)
                query.AppendLine($"ORDER BY date_create DESC LIMIT {filter.Limit}");


            // FromSqlRaw turns {0} and {1} into database parameters taken from the array by index.
            // AsNoTracking means the context does not track the returned views.
            var letterViews =
                await _sphereContext.DocLetterView.FromSqlRaw(query.ToString(), parameters.ToArray()).AsNoTracking().ToArrayAsync(ct);

            // The view rows are passed to FillLetterData, which builds the returned result.
            var result = await FillLetterData(letterViews, ct);

            return result;
        }
        catch (Exception e)
        {
            // Because every exception is caught here, a cancellation through ct is also logged and
            // returned as null.
            _logger.LogError(e, "Ошибка получения списка писем");
            return null;
        }
    }
}
