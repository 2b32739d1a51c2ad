/*
 * Exercises FAQService through the Main API's real container, with each call resolving the service
 * in a fresh scope from the shared MainApiFactory fixture. One test follows an article with an
 * attached video through creation, edit, move and deletion, and checks that the video goes with
 * it. The other test checks that calls missing their key data return null or false instead of
 * acting.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.FAQ;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// FAQ articles and their videos through FAQService as the Main API's container builds it.
/// </summary>
public class FaqTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public FaqTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Each call gets a new scope and a new service instance, so a read that follows a write goes
    /// back to the store.
    /// </summary>
    private Task<T> Faq<T>(Func<FAQService, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task An_article_with_a_video_is_added_edited_moved_and_removed_with_its_video()
    {
        // The Guid in the name keeps this article apart from those of earlier runs on the shared
        // database, since GetAllFAQ returns every article.
        var name = $"Как войти {Guid.NewGuid()}";
        var faq = await Faq(s => s.AddFAQ(new Faq { Name = name, Content = "Нажмите «Войти»" }));
        Assert.NotEqual(Guid.Empty, faq.Uid);
        var video = await Faq(s => s.AddVideo(new Video { ObjUid = faq.Uid, Path = "video/login.mp4" }));

        // The date of an earlier edit, sent back by the client, moves on to this edit's.
        (faq.Content, faq.EditDate) = ("Нажмите «Вход»", new DateTime(2020, 1, 1));
        Assert.InRange((await Faq(s => s.UpdateFAQ(faq))).EditDate.Value, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
        var folderUid = Guid.NewGuid();
        Assert.True(await Faq(s => s.MoveFAQToFolder(faq.Uid, folderUid)));
        // Assert.Single with a predicate finds the article among all the others and also fails if
        // its Uid appears twice.
        var stored = Assert.Single(await Faq(s => s.GetAllFAQ()), x => x.Uid == faq.Uid);
        Assert.Equal((name, "Нажмите «Вход»", folderUid), (stored.Name, stored.Content, stored.FolderUid));
        Assert.Equal(video.Uid, Assert.Single(await Faq(s => s.GetVideoForFAQ(faq.Uid))).Uid);

        Assert.True(await Faq(s => s.DeleteFAQ(faq.Uid)));
        Assert.DoesNotContain(await Faq(s => s.GetAllFAQ()), x => x.Uid == faq.Uid);
        Assert.Empty(await Faq(s => s.GetVideoForFAQ(faq.Uid)));
    }

    [Fact]
    public async Task Calls_without_their_data_are_refused()
    {
        Assert.Null(await Faq(s => s.AddFAQ(null)));
        Assert.False(await Faq(s => s.MoveFAQToFolder(Guid.Empty, Guid.NewGuid())));
        // An article that does not exist is not moved.
        Assert.False(await Faq(s => s.MoveFAQToFolder(Guid.NewGuid(), Guid.NewGuid())));
        Assert.False(await Faq(s => s.DeleteFAQ(Guid.Empty)));
        Assert.Null(await Faq(s => s.GetVideoForFAQ(Guid.Empty)));
        Assert.False(await Faq(s => s.DeleteVideo(Guid.Empty)));
    }
}
