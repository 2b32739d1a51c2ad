/*
 * Checks NewsService against the database: users and a role are written first, then a mandatory
 * news item bound to that role is added, and its visibility, content and lifetime are checked step
 * by step. Each helper call resolves the service through the factory again, so every step reads
 * back what the previous one stored instead of reusing an in-memory object. The second test passes
 * empty identifiers and null entities and expects null answers rather than exceptions.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.News;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// News through NewsService as the Main API's container builds it.
/// </summary>
public class NewsTests : IClassFixture<MainApiFactory>
{
    /// <summary>
    /// One factory serves every test of the class, so tests use fresh Guids and names instead of
    /// relying on an empty database.
    /// </summary>
    private readonly MainApiFactory _factory;

    public NewsTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Runs one call on a NewsService resolved through the factory and returns that call's result.
    /// </summary>
    private Task<T> News<T>(Func<NewsService, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task Mandatory_news_for_a_role_is_required_of_its_user_until_he_reads_it()
    {
        // Only reader joins the role, so other shows that the news is not required of every user.
        var (reader, other) = (new SecUser { Uid = Guid.NewGuid() }, new SecUser { Uid = Guid.NewGuid() });
        await _factory.InScope<sphereContext, int>(db => { db.SecUser.AddRange(reader, other); return db.SaveChangesAsync(); });
        var role = await _factory.InScope<RolesService, SecRole>(s => s.AddRole(new SecRole { Uid = Guid.NewGuid(), Name = $"Role {Guid.NewGuid()}" }));
        await _factory.InScope<RolesService, bool>(s => s.AddUserToRole(role.Uid, reader.Uid));

        // IsMandatory, together with the MsgNewsRole link to the role, makes the published item
        // required of the role's members.
        var news = await News(s => s.AddNews(new MsgNews
        {
            Name = $"Новость {Guid.NewGuid()}", Content = "<p>Текст</p>", IsPublished = true, IsMandatory = true,
            MsgNewsRole = { new MsgNewsRole { RoleUid = role.Uid } }
        }));
        // Required news comes back as headers without Content; the text is fetched on its own
        // through GetNewsContent.
        var required = Assert.Single(await News(s => s.GetRequiredForUserNews(reader.Uid)), x => x.Id == news.Id);
        Assert.Null(required.Content);
        Assert.DoesNotContain(await News(s => s.GetRequiredForUserNews(other.Uid)), x => x.Id == news.Id);
        // GetLastNews also returns the item by Id and Name with Content left null.
        Assert.Contains(await News(s => s.GetLastNews(0)), x => x.Id == news.Id && x.Name == news.Name && x.Content == null);
        Assert.Equal("<p>Текст</p>", await News(s => s.GetNewsContent(news.Id)));

        // A read is recorded as a MsgNewsUser row with DateRead set; once that row exists, the
        // item leaves the reader's required list.
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.MsgNewsUser.Add(new MsgNewsUser { NewsId = news.Id, UserUid = reader.Uid, DateRead = DateTime.Now });
            return db.SaveChangesAsync();
        });
        Assert.DoesNotContain(await News(s => s.GetRequiredForUserNews(reader.Uid)), x => x.Id == news.Id);

        // The entity returned by AddNews is changed and sent back, and UpdateNews answers non-null
        // when it succeeds.
        news.Content = "<p>Новый текст</p>";
        Assert.NotNull(await News(s => s.UpdateNews(news)));
        Assert.Equal("<p>Новый текст</p>", await News(s => s.GetNewsContent(news.Id)));
        // After DeleteNews, GetNewsContent for the removed id answers null.
        Assert.True(await News(s => s.DeleteNews(news.Id)));
        Assert.Null(await News(s => s.GetNewsContent(news.Id)));
    }

    [Fact]
    public async Task Calls_without_their_data_are_refused()
    {
        // Guid.Empty and null entities are answered with null, not with an empty list.
        Assert.Null(await News(s => s.GetAllNewsForUser(Guid.Empty, 10)));
        Assert.Null(await News(s => s.GetRequiredForUserNews(Guid.Empty)));
        Assert.Null(await News(s => s.AddNews(null)));
        Assert.Null(await News(s => s.UpdateNews(null)));
    }
}
