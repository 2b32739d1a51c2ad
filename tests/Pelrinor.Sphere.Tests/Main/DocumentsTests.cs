/*
 * Tests DocumentsRepository alongside the Main API's other services. Actions, domains and
 * contracts go through their own services, while documents, versions, users and partners are
 * written straight into the context by Save. Each call resolves its service through the shared
 * fixture's InScope, and names or Uids are made unique per run. The first test follows one
 * document through versions, an action, a delivery, a domain change and a link to its removal. The
 * second publishes and withdraws a version and checks refusals, and the third moves a contract's
 * customer to another partner.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Actions;
using Pelrinor.Sphere.Api.Main.Services.Contracts;
using Pelrinor.Sphere.Api.Main.Services.Documents.Repository;
using Pelrinor.Sphere.Api.Main.Services.Domains;
using Xunit;
using AppDomain = Pelrinor.Sphere.Api.Data.Models.AppDomain;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Documents through DocumentsRepository as the Main API's container builds it, one request scope a
/// call; a document and its versions are rows the test writes, as no call of the program adds them.
/// </summary>
public class DocumentsTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public DocumentsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Documents<T>(Func<DocumentsRepository, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// EF Core's UpdateRange marks new rows with unset generated keys as added and the others as
    /// modified, so one helper both inserts and updates. Generated Ids are written back onto the
    /// passed objects.
    /// </summary>
    private Task<int> Save(params object[] rows) => _factory.InScope<sphereContext, int>(db =>
    {
        db.UpdateRange(rows);
        return db.SaveChangesAsync();
    });

    /// <summary>
    /// A document with a version of yesterday and the actual one of today.
    /// </summary>
    private async Task<(DocDocument, DocDocumentVersion, DocDocumentVersion)> AddDocument(string name)
    {
        var document = new DocDocument { Name = $"{name} {Guid.NewGuid():N}", TypeId = 1, SubtypeId = 1, KindId = 1 };
        await Save(document);
        // The versions need the document's generated Id, and ActualVersionId needs the actual
        // version's Id, so the three saves must run in this order.
        var (first, actual) = (new DocDocumentVersion { DocumentId = document.Id, DateCreate = DateTime.Now.AddDays(-1) },
            new DocDocumentVersion { DocumentId = document.Id, DateCreate = DateTime.Now });
        await Save(first, actual);
        document.ActualVersionId = actual.Id;
        await Save(document);
        return (document, first, actual);
    }

    private Task<AppDomain> AddDomain() => _factory.InScope<DomainsService, AppDomain>(s =>
        s.AddDomain(new AppDomain { Uid = Guid.NewGuid(), Name = $"Domain {Guid.NewGuid():N}" }));

    [Fact]
    public async Task A_document_with_two_versions_gets_an_action_a_delivery_another_domain_and_a_link_and_is_removed()
    {
        var (document, first, actual) = await AddDocument("Document");

        // The actual version is found both by document Id and by document Uid.
        Assert.Equal(actual.Id, (await Documents(r => r.GetActualVersion(document.Id, default))).VersId);
        Assert.Equal(actual.Id, (await Documents(r => r.GetDocDocumentVersionViewBaseActualVersionByDocUidAsync(document.Uid))).VersId);
        // A newer version that is not the actual one
        await Save(new DocDocumentVersion { DocumentId = document.Id, DateCreate = DateTime.Now.AddMinutes(1) });
        // The version created a minute later is not returned: the actual version is the one
        // ActualVersionId names, not the newest by DateCreate.
        Assert.Equal(actual.Id, (await Documents(r => r.GetActualVersionAsync(document.Uid))).VersId);
        // The count takes every version, actual or not: two added with the document plus the newer
        // one makes 3.
        Assert.Equal(3, await Documents(r => r.GetVersionsCountAsync(document.Uid)));
        Assert.Equal(first.Uid, (await Documents(r => r.GetDocVersion(first.Id))).VersUid);

        var action = await _factory.InScope<ActionsService, DocVersionActionView>(s => s.AddAction(new DocVersionActionView
        {
            DocVersionId = actual.Id, InitiatorUid = Guid.NewGuid(), ResponsibleUid = Guid.NewGuid(), TrackTypeId = 2, DateBegin = DateTime.Today
        }, false));
        // ActionTotal counts the actions on the actual version: one after AddAction.
        Assert.Equal(1, (await Documents(r => r.GetActualVersion(document.Id, default))).ActionTotal);

        var delivery = await Documents(r => r.AddDocumentVersionDelivery(
            new DocDocumentVersionDelivery { DocUid = actual.Uid, TypeId = 1, Name = "Почта", DateSend = DateTime.Today }, default));
        Assert.Equal("Почта", Assert.Single(await Documents(r => r.GetDeliveryOfOneVersionAsync(actual.Uid))).Name);
        // Deleting by Id empties the version's delivery list.
        Assert.True(await Documents(r => r.DeleteDocDeliveryById(delivery.Id, default)));
        Assert.Empty(await Documents(r => r.GetDeliveryOfOneVersionAsync(actual.Uid)));

        var (from, to) = (await AddDomain(), await AddDomain());
        // The document is first placed in the from domain; after the change it is listed only
        // under the to domain.
        Assert.True(await _factory.InScope<DomainsService, bool>(s => s.AddDocumentToDomain(document.Uid, from.Uid, Guid.NewGuid())));
        Assert.True(await Documents(r => r.ChangeDocumentDomain(document.Uid, from.Uid, to.Uid, default)));
        Assert.Empty(await Documents(r => r.GetActualVersionListRestrictedByDomain(from.Uid)));
        Assert.Equal(actual.Id, Assert.Single(await Documents(r => r.GetActualVersionListRestrictedByDomain(to.Uid))).VersId);
        Assert.Equal(1, await Documents(r => r.GetDocDocumentVersionViewBaseActualVersionsByDomainUidCountAsync(to.Uid)));

        var (other, _, _) = await AddDocument("Other");
        var link = await Documents(r => r.AddDocumentDocumentLinkAsync(document.Uid, other.Uid, 1, default));
        // The link carries both documents' names, the linking one as Docname and the linked one as
        // Cdocname.
        Assert.Equal((document.Name, other.Name), (link.Docname, link.Cdocname));
        // The link is also found when looking up the linked document.
        Assert.Equal(link.Id, Assert.Single(await Documents(r => r.GetDocumentLinksAsync(other.Uid))).Id);
        Assert.True(await Documents(r => r.RemoveReplaceDocRelationByLinkType(document.Uid, other.Uid, 1, default)));
        Assert.Empty(await Documents(r => r.GetDocumentLinksAsync(document.Uid)));

        // The action holds the version: the document stays whole until the action is deleted
        Assert.False(await Documents(r => r.RemoveDocument(document.Id, default)));
        Assert.Equal(actual.Id, (await Documents(r => r.GetActualVersion(document.Id, default))).VersId);
        Assert.True(await _factory.InScope<ActionsService, bool>(s => s.DeleteAction(action.Id.Value)));
        // Once the action is gone, removal succeeds.
        Assert.True(await Documents(r => r.RemoveDocument(document.Id, default)));
        // After removal the actual version and all versions are gone, and a second removal returns
        // false.
        Assert.Null(await Documents(r => r.GetActualVersion(document.Id, default)));
        Assert.Equal(0, await Documents(r => r.GetVersionsCountAsync(document.Uid)));
        Assert.False(await Documents(r => r.RemoveDocument(document.Id, default)));
    }

    [Fact]
    public async Task A_published_version_is_withdrawn_and_unknown_or_unsigned_calls_are_refused()
    {
        var (document, _, actual) = await AddDocument("Published");
        // The publisher is saved first because Publish and UnpublishDocument take a SecUser.
        var publisher = new SecUser { Uid = Guid.NewGuid(), Login = $"documents-{Guid.NewGuid():N}", Displaytxt = "Publisher" };
        await Save(publisher);
        Assert.True((await Documents(r => r.Publish(actual.Id, publisher, null, true, default))).VersIsReady);

        var withdrawn = await Documents(r => r.UnpublishDocument(actual.Id, publisher, default));
        // Withdrawing clears readiness on both the document and the version, and removes the
        // publication date.
        Assert.Equal((false, false, (DateTime?)null), (withdrawn.IsReady, withdrawn.VersIsReady, withdrawn.VersDatePublished));

        // A missing user or an unknown Id (-1) gives null or false rather than an exception. This
        // includes ChangeDocRatState with an unknown Uid.
        Assert.Null(await Documents(r => r.UnpublishDocument(actual.Id, null, default)));
        Assert.Null(await Documents(r => r.Publish(actual.Id, null, null, false, default)));
        Assert.Null(await Documents(r => r.Publish(-1, publisher, null, true, default)));
        Assert.Null(await Documents(r => r.UnpublishDocument(-1, publisher, default)));
        Assert.False(await Documents(r => r.ChangeDocRatState(Guid.NewGuid(), 1, default)));
        Assert.Null(await Documents(r => r.GetActualVersion(-1, default)));
        Assert.False(await Documents(r => r.RemoveDocument(-1, default)));
    }

    [Fact]
    public async Task The_party_of_a_contract_moves_to_the_new_organisation()
    {
        // AddContract takes this user, which gets a random DomainUid.
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"documents-{Guid.NewGuid():N}", DomainUid = Guid.NewGuid() };
        var (customer, contractor, other) = (new CrmPartner { Uid = Guid.NewGuid(), Name = "Customer" },
            new CrmPartner { Uid = Guid.NewGuid(), Name = "Contractor" }, new CrmPartner { Uid = Guid.NewGuid(), Name = "Other" });
        await Save(user, customer, contractor, other);
        // Both parties are given by partner Uid; the partners are saved just before.
        var contract = await _factory.InScope<ContractsService, DocContractView>(s => s.AddContract(new DocContractView
        {
            Name = "Contract", TypeId = 3, Customer = new DocContractPartyView { OrgUid = customer.Uid }, Contractor = new DocContractPartyView { OrgUid = contractor.Uid }
        }, user));

        // The customer Uid is replaced by other's. The contractor, held by a different partner,
        // keeps its own.
        Assert.True(await Documents(r => r.ChangeOfDocOrg(contract.Uid, customer.Uid, other.Uid, null, default)));
        var moved = await _factory.InScope<ContractsService, DocContractView>(s => s.GetActualVersionForContract(contract.Id.Value));
        Assert.Equal((other.Uid, contractor.Uid), (moved.Customer?.OrgUid, moved.Contractor?.OrgUid));
    }
}
