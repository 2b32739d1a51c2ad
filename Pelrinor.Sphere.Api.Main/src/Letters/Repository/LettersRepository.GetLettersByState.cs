/*
 * Builds and runs the letter list query for one user. The query keeps letters where the user is an
 * executor or addresser and where the caller's condition holds, and the done and read flags can
 * reshape that condition. When filter.NoBlock is set, the method first runs id-only lookups over
 * case agreement, grant document and outgoing document views. It folds each returned id set into
 * the growing filterQuery, either as an OR that adds those letters or as an AND NOT that drops
 * them. The switches run in a fixed order because each lookup builds its own filter from the
 * filterQuery produced so far. Outside those NoBlock cases the query is limited to filter.Letters,
 * and the finished filter, paging and order go to one final Host.GetAsync over Letter.
 */
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using Pelrinor.Sphere.Api.Data.Constants.CaseAgreement;
using Pelrinor.Sphere.Api.ActionsQueue.Executors;
using Pelrinor.Sphere.Api.Data.Constants.Letters;
using Pelrinor.Sphere.Api.Data.Constants.User;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Repository;
using Pelrinor.Sphere.Api.DataProtection;
using Pelrinor.Sphere.Api.Logging.RabbitMq.OutputLoggers;
using Pelrinor.Sphere.Api.Main.Services.Common.Repository;
using Pelrinor.Sphere.Api.Main.Services.Letters.ActionQueue;
using Pelrinor.Sphere.Api.Main.Services.Letters.Models;
using Pelrinor.Sphere.Api.Main.Services.ObjectCharacteristic.Models;
using Pelrinor.Sphere.Api.Main.Utils;
using Pelrinor.Sphere.Api.RabbitMq.OutputLoggers.Models;
using Microsoft.AspNetCore.DataProtection.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

public partial class LettersRepository
{
    /// <summary>
    /// isDone and isRead are tri-state, and null means no state filter for that flag. The number of
    /// id lookups depends on the flags. With NoBlock, isDone true and isRead true there are six
    /// lookups. With isDone false and isRead true there are three. With isDone true and any other
    /// isRead there is one. Without NoBlock there are none.
    /// </summary>
    public async Task<IEnumerable<DocLetterView>> GetLettersAsync(DocLetterFilter filter, bool? isDone, 
        bool? isRead, Guid userUid, CancellationToken ct = default)
    {
        // Builds UserParameter.Executors.Uid == userUid || UserParameter.Addressers.Uid == userUid
        // by hand. nameof(DocLetterView.Executors.Uid) yields just "Uid", so the names match the
        // member path. This condition joins only the final filter, so the id lookups below are not
        // limited to this user.
        Expression userFilter = Expression.OrElse(
            Expression.Equal(Expression.PropertyOrField(Expression.PropertyOrField(UserParameter, nameof(DocLetterView.Executors)), nameof(DocLetterView.Executors.Uid)), userUid.ToConstant()),
            Expression.Equal(Expression.PropertyOrField(Expression.PropertyOrField(UserParameter, nameof(DocLetterView.Addressers)), nameof(DocLetterView.Addressers.Uid)), userUid.ToConstant())
        );
        // From here on userFilter holds the lambda over UserParameter, not the bare condition.
        userFilter = UserParameter.ToLambda<DocLetterView>(userFilter);

        // The id lookups take all matching ids: these args are copied with "with" into each of them
        // without the caller's paging. The Filter is null until a step sets it.
        var args = new LazyLoadArgs(0, int.MaxValue, filter.OrderDescending, filter.OrderBy, null);
        // This starts as the caller's own condition. Each matched case below grows it, and the
        // final filter requires it to be non-null by the end.
        Expression? filterQuery = filter.FilterQuery;
        // Each case guard awaits its lookup only after filter.NoBlock and the flag checks pass,
        // because && short-circuits. The trailing "is var" pattern always matches and only binds
        // the returned ids, so the case runs whenever the other conditions hold.
        switch (isDone)
        {
            // With isDone true and NoBlock, letters whose case agreement is Agreement, Open or
            // SentToPerform are ORed in, so they pass even where filter.FilterQuery rejects them.
            // The added term calls Enumerable.Contains with the ids as a constant and
            // UidParameter, and every later step builds the same call.
            case true when filter.NoBlock &&
                          await Host.GetIdsAsync<CaseAgreementLetter, DocLetterView>(args with
                          {
                              Filter = filterQuery.ToLambda<DocLetterView>( (CaseAgreementLetterView view) =>
                                  string.Equals(view.Status, CaseAgreementLetterStatus.Agreement.ToString()) ||
                                  string.Equals(view.Status, CaseAgreementLetterStatus.Open.ToString()) ||
                                  string.Equals(view.Status, CaseAgreementLetterStatus.SentToPerform.ToString())
                              )
                          }, ct)
                          is var caseAgreementLetterIds:
            
                filterQuery = Expression.OrElse(
                    filterQuery,
                    Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), caseAgreementLetterIds.ToConstant(), UidParameter)
                );
                break;
            default: break;
        }
        // With isDone true and isRead true, letters are ORed in when their grant document is
        // WaitVisa with IsNotVisaed set, or is ObjectGroupSign, Sign or ToWork with the matching
        // IsNot flag clear.
        switch (isDone)
        {
            case true when filter.NoBlock && isRead is true && await Host.GetIdsAsync<GrantProfView, DocLetterView>(args with
            {
                Repository = repository => repository.Use<Repository>(reporitoryInner =>
                    reporitoryInner.GrantProfDocs(document => document.Letter, a => a.Grant, a => a.User,
                        a => a.Document.Status)),
                Filter = filterQuery.ToLambda<DocLetterView>((GrantProfView view) =>
                    view.Status == GrantProfDocumentStatus.WaitVisa && view.IsNotVisaed ||
                    view.Status == GrantProfDocumentStatus.ObjectGroupSign && !view.IsNotSigned ||
                    view.Status == GrantProfDocumentStatus.Sign && !view.IsNotSigned ||
                    view.Status == GrantProfDocumentStatus.ToWork && !view.IsNotToWork)
            }, ct) is var grantProfLetterIds:
                
                filterQuery = Expression.OrElse(
                    filterQuery,
                    Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), grantProfLetterIds.ToConstant(), UidParameter)
                );
                break;
            
            // This isDone false case is an exclusion. Letters are dropped through AND NOT when
            // their grant document is in any of the four statuses with IsNotVisaed set, or is
            // ObjectGroupSign, Sign or ToWork with the matching IsNot flag set. Because && binds
            // tighter than ||, the grouped status list applies only to the IsNotVisaed term.
            case false when filter.NoBlock && isRead is true && await Host.GetIdsAsync<GrantProfView, DocLetterView>(args with
            {
                Repository = repository => repository.Use<Repository>(reporitoryInner =>
                    reporitoryInner.GrantProfDocs(document => document.Letter, a => a.Grant, a => a.User,
                        a => a.Document.Status)),
                Filter = filterQuery.ToLambda<DocLetterView>((GrantProfView view) =>
                    (view.Status == GrantProfDocumentStatus.WaitVisa || 
                     view.Status == GrantProfDocumentStatus.ObjectGroupSign ||
                     view.Status == GrantProfDocumentStatus.Sign ||
                     view.Status == GrantProfDocumentStatus.ToWork) && view.IsNotVisaed ||
                    view.Status == GrantProfDocumentStatus.ObjectGroupSign && view.IsNotSigned ||
                    view.Status == GrantProfDocumentStatus.Sign && view.IsNotSigned ||
                    view.Status == GrantProfDocumentStatus.ToWork && view.IsNotToWork)
            }, ct) is var grantProfLetterIds1:
                
                filterQuery = Expression.AndAlso(
                    filterQuery,
                    Expression.Not(Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), grantProfLetterIds1.ToConstant(), UidParameter))
                );
                break;
            default: break;
        }
        switch (isDone)
        {
            // With isDone false and isRead true, this removes letters that have an outgoing
            // document with any binding where IsNotReaded is set and IsNotClosed is clear.
            case false when filter.NoBlock && isRead is true && await Host.GetIdsAsync<DocOutView, DocLetterView>(args with
            {
                Repository = repository =>
                    repository.Use<Repository>(reporitoryInner => reporitoryInner.DocOutDocLetters(document => document.Letter, a => a.Bindings.Select(b => b.User))),
                Filter = filterQuery.ToLambda<DocLetterView>((DocOutView view) => view.Bindings.Any(binding => binding.IsNotReaded && !binding.IsNotClosed))
            }, ct) is var docOutViewIds:
                
                filterQuery = Expression.AndAlso(
                    filterQuery,
                    Expression.Not(Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), docOutViewIds.ToConstant(), UidParameter))
                );
                break;
            default: break;
        }
        switch (isDone)
        {
            // This mirrors the first switch: the three case agreement statuses that isDone true
            // ORs in are removed with AND NOT here. The lookup filters with a filterQuery that the
            // two exclusions above have already narrowed.
            case false when filter.NoBlock && isRead is true && await Host.GetIdsAsync<CaseAgreementLetter, DocLetterView>(args with
            {
                Filter = filterQuery.ToLambda<DocLetterView>((CaseAgreementLetterView view) =>
                    string.Equals(view.Status, CaseAgreementLetterStatus.Agreement.ToString()) ||
                    string.Equals(view.Status, CaseAgreementLetterStatus.Open.ToString()) ||
                    string.Equals(view.Status, CaseAgreementLetterStatus.SentToPerform.ToString()))
            }, ct) is var caseAgreementLetterIds1:
                
                filterQuery = Expression.AndAlso(
                    filterQuery,
                    Expression.Not(Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), caseAgreementLetterIds1.ToConstant(), UidParameter))
                );
                break;
            // With isDone true and NoBlock no letter list is applied, so filter.FilterQuery and
            // the ids ORed in above decide the result.
            case true when filter.NoBlock:
                break;
            // Every other combination limits the query to filter.Letters: NoBlock off, isDone
            // null, or isDone false without isRead true. For example, NoBlock true, isDone false
            // and isRead null skip every lookup and land here.
            default:
                filterQuery = Expression.AndAlso(
                    filterQuery,
                    Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), filter.Letters.ToConstant(), UidParameter)
                );
                break;
        }
        // The switches below run on the query the ones above produced. Their id lookups filter with
        // that already-changed filterQuery, so swapping the switches would change which ids
        // are found.
        switch (isRead)
        {
            // Every isRead case also needs isDone true and NoBlock, so these four lookups run only
            // when both flags are true. For isRead true with isDone false they do nothing. This
            // one ORs in letters whose grant document is WaitVisa with IsNotVisaed clear, or is
            // ObjectGroupSign, Sign or ToWork with the matching IsNot flag set.
            case true when filter.NoBlock && isDone is true && await Host.GetIdsAsync<GrantProfView, DocLetterView>(args with
            {
                Repository = repository => repository.Use<Repository>(reporitoryInner =>
                    reporitoryInner.GrantProfDocs(document => document.Letter, a => a.Grant, a => a.User,
                        a => a.Document.Status)),
                Filter = filterQuery.ToLambda<DocLetterView>((GrantProfView view) =>
                    view.Status == GrantProfDocumentStatus.WaitVisa && !view.IsNotVisaed ||
                    view.Status == GrantProfDocumentStatus.ObjectGroupSign && view.IsNotSigned ||
                    view.Status == GrantProfDocumentStatus.Sign && view.IsNotSigned ||
                    view.Status == GrantProfDocumentStatus.ToWork && view.IsNotToWork)
            }, ct) is var grantProfLetterIds2:
                
                filterQuery = Expression.OrElse(
                    filterQuery,
                    Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), grantProfLetterIds2.ToConstant(), UidParameter)
                );
                break;
            default: break;
        }
        switch (isRead)
        {
            
            // This removes letters whose grant document is in any of the four statuses with
            // IsNotVisaed clear, or is ObjectGroupSign, Sign or ToWork with the matching IsNot
            // flag clear. The AND NOT wraps the whole expression built so far, so a letter in
            // these ids is dropped even if an earlier OR term let it in.
            case true when filter.NoBlock && isDone is true && await Host.GetIdsAsync<GrantProfView, DocLetterView>(args with
            {
                Repository = repository => repository.Use<Repository>(reporitoryInner =>
                    reporitoryInner.GrantProfDocs(document => document.Letter, a => a.Grant, a => a.User,
                        a => a.Document.Status)),
                Filter = filterQuery.ToLambda<DocLetterView>((GrantProfView view) =>
                    (view.Status == GrantProfDocumentStatus.WaitVisa || 
                     view.Status == GrantProfDocumentStatus.ObjectGroupSign ||
                     view.Status == GrantProfDocumentStatus.Sign ||
                     view.Status == GrantProfDocumentStatus.ToWork) && !view.IsNotVisaed ||
                    view.Status == GrantProfDocumentStatus.ObjectGroupSign && !view.IsNotSigned ||
                    view.Status == GrantProfDocumentStatus.Sign && !view.IsNotSigned ||
                    view.Status == GrantProfDocumentStatus.ToWork && !view.IsNotToWork)
            }, ct) is var grantProfLetterIds3:
                
                filterQuery = Expression.AndAlso(
                    filterQuery,
                    Expression.Not(Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), grantProfLetterIds3.ToConstant(), UidParameter))
                );
                break;
            default: break;
        }
        switch (isRead)
        {
            // This removes letters whose outgoing document has every binding with IsNotReaded
            // clear and IsNotClosed set. All returns true for an empty set, so an outgoing
            // document with no bindings also removes its letter.
            case true when filter.NoBlock && isDone is true && await Host.GetIdsAsync<DocOutView, DocLetterView>(args with
            {
                Repository = repository => repository.Use<Repository>(reporitoryInner =>
                    reporitoryInner.DocOutDocLetters(document => document.Letter, a => a.Bindings.Select(b => b.User))),
                Filter = filterQuery.ToLambda<DocLetterView>((DocOutView view) => view.Bindings.All(binding => !binding.IsNotReaded && binding.IsNotClosed))
            }, ct) is var docOutViewIds3:
                
                filterQuery = Expression.AndAlso(
                    filterQuery,
                    Expression.Not(Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), docOutViewIds3.ToConstant(), UidParameter))
                );
                break;
            default: break;
        }
        switch (isRead)
        {
            // Last, this removes letters whose case agreement is Closed or Rejected. Statuses are
            // compared as strings through the enum's ToString with an ordinal, case-sensitive
            // string.Equals, so view.Status has to hold the member name exactly.
            case true when filter.NoBlock && isDone is true && await Host.GetIdsAsync<CaseAgreementLetter, DocLetterView>(args with
            {
                Filter = filterQuery.ToLambda<DocLetterView>((CaseAgreementLetterView view) =>
                    string.Equals(view.Status, CaseAgreementLetterStatus.Closed.ToString()) ||
                    string.Equals(view.Status, CaseAgreementLetterStatus.Rejected.ToString()))
            }, ct) is var caseAgreementLetterIds3:
                
                filterQuery = Expression.AndAlso(
                    filterQuery,
                    Expression.Not(Expression.Call(null, LinqExtensions.GetMethodInfo(() => Enumerable.Contains((IEnumerable<Guid>) null!, Guid.Empty)), caseAgreementLetterIds3.ToConstant(), UidParameter))
                );
                break;
            default: break;
        }
        // For example, NoBlock with isDone true and isRead true gives user AND ((((Q OR A) OR B)
        // OR C) AND NOT D AND NOT E AND NOT F). Q is filter.FilterQuery, and A to F are the six id
        // sets in the order they were fetched.
        var resultFilter = userFilter.AndAlso(filterQuery ?? throw new InvalidOperationException("Null filter query"));
        // When filter.Filter is set, its inner Filter is ANDed on after the user and state
        // conditions.
        if (filter.Filter is not null)
            resultFilter = resultFilter.AndAlso(filter.Filter.Filter);
        // The final query takes the caller's paging and order, with the final filter.
        args = new LazyLoadArgs(filter.Skip, filter.Take, filter.OrderDescending, filter.OrderBy, resultFilter.ToLambda<DocLetterView>());
        // This query reads Letter through a repository built by chaining Letters over the
        // executors, addressers, additional party users and authors, author, changes, file,
        // journal, requests and Exemple, and it returns the mapped DocLetterView items.
        return await Host.GetAsync<Letter, DocLetterView>(args with
        {
            Repository = repository => repository.Use<Repository>(reporitoryInner =>
                reporitoryInner.Letters(document => document.Executors)
                               .Letters(document => document.Addressers)
                               .Letters(document => document.AdditionalPartyUsers)
                               .Letters(document => document.AdditionalPartyAuthors)
                               .Letters(document => document.Author)
                               .Letters(document => document.Changes)
                               .Letters(document => document.File)
                               .Letters(document => document.Journal)
                               .Letters(document => document.Requests)
                               .Letters(document => document.Exemple)
            )
        }, ct);
    }
}
