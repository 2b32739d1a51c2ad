/*
 * Exercises AdmonitionBookService through the Main API's service container, with each call in Book
 * resolving the service in a fresh scope. Every step therefore reads what earlier scopes
 * committed. The first test stores a user straight into sphereContext. It then walks one
 * admonition through creation, listing, search, decision, comment, responsibles and closing,
 * checking at each read that the author's display name is joined in. The second test checks that
 * calls missing their key data come back as null or false.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.AdmonitionBook;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// The admonition book through AdmonitionBookService as the Main API's container builds it.
/// </summary>
public class AdmonitionBookTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public AdmonitionBookTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Runs one service call in a new scope of the factory's container and returns its result;
    /// every service call in these tests goes through here.
    /// </summary>
    private Task<T> Book<T>(Func<AdmonitionBookService, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task An_admonition_creates_its_product_gets_a_decision_a_comment_responsibles_and_is_closed()
    {
        // The suffix keeps the login and the admonition name unique, which the exact-name search
        // below relies on to get a single row.
        var suffix = Guid.NewGuid().ToString("N");
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"adm-{suffix}", Displaytxt = $"Adm user {suffix}" };
        // The user is committed before any admonition, so that AuthorUid points at a stored row
        // whose Displaytxt the reads below return as AuthorName.
        await _factory.InScope<sphereContext, int>(db => { db.SecUser.Add(user); return db.SaveChangesAsync(); });
        var productUid = Guid.NewGuid();

        // The ProductUid names no product yet, and adding the admonition creates one, as the
        // GetAllProducts check shows by finding it with this manufactory.
        var admonition = await Book(s => s.AddAdmonition(new AdmBookAdmonition
        {
            AdmonitionName = $"Замечание {suffix}", AdmonitionTxt = "Скол на корпусе", ProductUid = productUid,
            Manufactory = "Цех 1", AuthorUid = user.Uid
        }));
        Assert.NotEqual(Guid.Empty, admonition.AdmonitionUid);
        Assert.Equal("Цех 1", Assert.Single(await Book(s => s.GetAllProducts()), x => x.ProductUid == productUid).Manufactory);
        // What is read back names its author.
        var listed = Assert.Single(await Book(s => s.GetAdmonitions(productUid)));
        Assert.Equal((admonition.Id, user.Displaytxt), (listed.Id, listed.AuthorName));
        // An exact-name search combined with a lowercase fragment of the stored manufactory still
        // finds this admonition, so the manufactory filter is expected to match part of the text
        // regardless of case.
        var found = Assert.Single(await Book(s => s.SearchAdmonition(new AdmBookAdmonitionFilterArgs
        {
            AdmonitionName = admonition.AdmonitionName, IsExactlyName = true, Manufactory = "цех"
        })));
        Assert.Equal((admonition.Id, user.Displaytxt), (found.Id, found.AuthorName));

        var decision = await Book(s => s.AddDecision(new AdmBookAdmonitionDecision
        {
            AdmonitionUid = admonition.AdmonitionUid, AuthorUid = user.Uid, DecisionTxt = "Заменить корпус"
        }));
        var decided = Assert.Single(await Book(s => s.GetDecisions(admonition.AdmonitionUid)));
        Assert.Equal((decision.DecisionUid, user.Displaytxt), (decided.DecisionUid, decided.AuthorName));
        await Book(s => s.AddComment(new AdmBookAdmonitionComment { AdmonitionUid = admonition.AdmonitionUid, Name = "Принято", AuthorUid = user.Uid }));
        var comment = Assert.Single(await Book(s => s.GetComments(admonition.AdmonitionUid)));
        Assert.Equal(("Принято", user.Displaytxt), (comment.Name, comment.AuthorName));
        // The same user is passed twice, and only one responsible comes back, so duplicates in the
        // list collapse to one.
        var responsibles = await Book(s => s.UpdateResponsiblesForAdmonition(admonition.AdmonitionUid, new[] { user.Uid, user.Uid }));
        Assert.Equal(user.Uid, Assert.Single(responsibles).Uid);

        // CloseAdmonition takes the integer Id, while the reads after it use both the Guid and the
        // Id, so both lookups are exercised on the closed record.
        Assert.True(await Book(s => s.CloseAdmonition(admonition.Id, user.Uid)));
        var closed = await Book(s => s.GetAdmonition(admonition.AdmonitionUid));
        // Closing records who closed it, while AuthorName still reads as the author's name.
        Assert.Equal((user.Uid, user.Displaytxt), (closed.ClosedBy, closed.AuthorName));
        Assert.NotNull((await Book(s => s.GetAdmonition(admonition.Id))).DateClosed);
    }

    [Fact]
    public async Task Calls_without_their_data_are_refused()
    {
        // Without a ProductUid the admonition is refused with null rather than stored.
        Assert.Null(await Book(s => s.AddAdmonition(new AdmBookAdmonition { AdmonitionName = "Без изделия" })));
        Assert.Null(await Book(s => s.GetAdmonition(Guid.Empty)));
        // An empty AdmonitionUid, or none at all for the decision, makes the add return null.
        Assert.Null(await Book(s => s.AddComment(new AdmBookAdmonitionComment { AdmonitionUid = Guid.Empty })));
        Assert.Null(await Book(s => s.AddDecision(new AdmBookAdmonitionDecision { DecisionTxt = "Без замечания" })));
        Assert.Null(await Book(s => s.UpdateResponsiblesForProduct(Guid.NewGuid(), null)));
        // An empty user Guid refuses the close; the next line covers an Id that cannot exist.
        Assert.False(await Book(s => s.CloseAdmonition(1, Guid.Empty)));
        // An admonition that does not exist is not closed.
        Assert.False(await Book(s => s.CloseAdmonition(-1, Guid.NewGuid())));
    }
}
