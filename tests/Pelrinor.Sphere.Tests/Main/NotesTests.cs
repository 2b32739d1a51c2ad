/*
 * Runs NotesRepository through the whole life of a note: add, read by author and object, update,
 * delete, plus refusal of an update that has no id. Reads are filtered by author as well as by
 * parent object.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Notes.Repository;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Notes through NotesRepository as the Main API's container builds it, one request scope a call.
/// </summary>
public class NotesTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public NotesTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Notes<T>(Func<NotesRepository, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task A_note_is_added_read_by_its_author_updated_and_deleted()
    {
        var (authorUid, objUid) = (Guid.NewGuid(), Guid.NewGuid());
        // Id 42 is set on purpose: the repository assigns its own key, so the returned note has
        // another Id and later calls use that returned note.
        var note = await Notes(r => r.AddNote(new AppNote { Id = 42, AuthorUid = authorUid, ParentUid = objUid, NoteTxt = "Call back", DateCreate = DateTime.Now }, default));
        Assert.NotEqual(42, note.Id);
        // A random author gets nothing for the same object, so GetNotes filters by author too.
        Assert.Empty(await Notes(r => r.GetNotes(Guid.NewGuid(), objUid, default)));

        note.NoteTxt = "Called";
        Assert.NotNull(await Notes(r => r.UpdateNote(note, default)));
        Assert.Equal("Called", Assert.Single(await Notes(r => r.GetNotes(authorUid, objUid, default))).NoteTxt);

        // Deleting by the assigned id leaves the author's list for the object empty.
        Assert.True(await Notes(r => r.DeleteNote(note.Id, default)));
        Assert.Empty(await Notes(r => r.GetNotes(authorUid, objUid, default)));
    }

    [Fact]
    public async Task A_note_without_its_id_is_not_updated()
    {
        // A note whose Id stays at zero is refused with null.
        Assert.Null(await Notes(r => r.UpdateNote(new AppNote { NoteTxt = "None" }, default)));
    }
}
