using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.File;
using Pelrinor.Sphere.Stubs;
using Xunit;

namespace Pelrinor.Sphere.Tests;

/// <summary>
/// The File API as its own start builds it, with the converting stand-in on a free local port and
/// a user of its own.
/// </summary>
public class FileApiFixture : IAsyncLifetime
{
    /// <summary>
    /// A separate host, started in InitializeAsync and disposed in DisposeAsync.
    /// </summary>
    private WebApplication _converter;

    public WebApplicationFactory<Startup> Factory { get; private set; }

    /// <summary>
    /// A unique login per fixture keeps its SecUser row from clashing with rows left by earlier
    /// runs.
    /// </summary>
    public string Login { get; } = "file-api-test-" + Guid.NewGuid();

    /// <summary>
    /// Supplies the AuthorUid of each upload and the author and organization expected on file
    /// links.
    /// </summary>
    public SecUser User { get; private set; }

    /// <summary>The names of the files the converting stand-in was sent.</summary>
    public List<string> Converted { get; } = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port. The real URL is known only after StartAsync,
        // which is why the factory is configured afterwards.
        _converter = ConvertingServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
        _converter.Use(async (context, next) =>
        {
            Converted.Add((await context.Request.ReadFormAsync()).Files[0].FileName);
            await next();
        });
        await _converter.StartAsync();
        // Only the converter URL is overridden; every other setting comes from the File API's own
        // configuration.
        Factory = new WebApplicationFactory<Startup>().WithWebHostBuilder(builder =>
            builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(
                new Dictionary<string, string> { ["ConnectionStrings:ConvertingServer"] = _converter.Urls.First() })));

        // A scope is opened to resolve the context, and it is disposed once the user is saved.
        using var scope = Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<sphereContext>();
        // MainOrg is compared later with the organization recorded on each file link.
        User = new SecUser { Uid = Guid.NewGuid(), Login = Login, MainOrg = Guid.NewGuid() };
        db.SecUser.Add(User);
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync()
    {
        // Disposed in the reverse order of start-up.
        await Factory.DisposeAsync();
        await _converter.DisposeAsync();
    }
}

/// <summary>
/// All tests of the class share one fixture: one server, one converter and one user.
/// </summary>
public class FileApiTests : IClassFixture<FileApiFixture>
{
    /// <summary>
    /// A relative path, resolved against the client's base address.
    /// </summary>
    private const string Api = "api/Files/v2";
    private readonly FileApiFixture _fixture;
    private readonly HttpClient _client;

    public FileApiTests(FileApiFixture fixture)
    {
        _fixture = fixture;
        // Each test instance gets its own client, signed in as the fixture's login.
        _client = SphereSignIn.CreateClient(fixture.Factory, fixture.Login);
    }

    /// <summary>
    /// Registers a file's metadata before any bytes are sent. The hash defaults to
    /// DocFile.CreateHash of the content, and passing another hash lets a test make the later chunk
    /// disagree. A non-empty types suffix targets the WithType route with object and file type
    /// query parameters. The returned DocFile's Uid addresses the chunks.
    /// </summary>
    private async Task<DocFile> AddFileInfo(Guid objUid, string name, byte[] content, string hash = null, string types = "")
    {
        var response = await _client.PostAsJsonAsync($"{Api}/{objUid}/AddFileInfo{types}", new DocFile
        {
            Name = name, FileSize = content.Length, DateSaved = DateTime.Now, AuthorUid = _fixture.User.Uid,
            FileHash = hash ?? DocFile.CreateHash(new MemoryStream(content))
        });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DocFile>();
    }

    /// <summary>
    /// Sends the bytes as a multipart part named fileChunk, at a byte offset within the file.
    /// Callers read the response body as a bool.
    /// </summary>
    private Task<HttpResponseMessage> AddFileChunk(Guid fileUid, long position, byte[] chunk) =>
        _client.PutAsync($"{Api}/{fileUid}/AddFileChunk/?position={position}",
            new MultipartFormDataContent { { new ByteArrayContent(chunk), "fileChunk", "fileChunk" } });

    /// <summary>
    /// Uploads the whole file as a single chunk at offset 0.
    /// </summary>
    private async Task<DocFile> Upload(Guid objUid, string name, byte[] content, string types = "")
    {
        var file = await AddFileInfo(objUid, name, content, null, types);
        (await AddFileChunk(file.Uid, 0, content)).EnsureSuccessStatusCode();
        return file;
    }

    [Fact]
    public async Task File_uploaded_in_two_chunks_reads_back_the_same_bytes()
    {
        // 24 bytes in all: content[..12] is "first chunk|" and content[12..] is "second chunk".
        var content = Encoding.UTF8.GetBytes("first chunk|second chunk");
        var file = await AddFileInfo(Guid.NewGuid(), "chunks.txt", content);

        // Each chunk sent in order answers true.
        Assert.True(await (await AddFileChunk(file.Uid, 0, content[..12])).Content.ReadFromJsonAsync<bool>());
        Assert.True(await (await AddFileChunk(file.Uid, 12, content[12..])).Content.ReadFromJsonAsync<bool>());
        // Chunks that arrive out of order are merged once all of them are there.
        var late = await AddFileInfo(Guid.NewGuid(), "late.txt", content);
        // The tail at 12 arrives before the head at 0.
        Assert.True(await (await AddFileChunk(late.Uid, 12, content[12..])).Content.ReadFromJsonAsync<bool>());
        Assert.True(await (await AddFileChunk(late.Uid, 0, content[..12])).Content.ReadFromJsonAsync<bool>());
        // The read-back bytes come in file order, not in the order they arrived.
        Assert.Equal(content, await _client.GetByteArrayAsync($"{Api}/{late.Uid}"));

        // Once all its bytes are in, the file reports itself ready under the registered name.
        var info = await _client.GetFromJsonAsync<DocFile>($"{Api}/{file.Uid}/Info");
        Assert.True(info.IsReady);
        Assert.Equal("chunks.txt", info.Name);
        Assert.Equal(content, await _client.GetByteArrayAsync($"{Api}/{file.Uid}"));

        // The request body is a JSON string.
        Assert.Equal(HttpStatusCode.OK, (await _client.PutAsJsonAsync($"{Api}/{file.Uid}/Comment", "note")).StatusCode);
        // A comment PostgreSQL cannot store is not saved, and the call says so
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PutAsJsonAsync($"{Api}/{file.Uid}/Comment", "bad\0")).StatusCode);
    }

    [Fact]
    public async Task Typed_files_are_listed_by_their_type_counted_whole_and_linked_to_their_author()
    {
        var objUid = Guid.NewGuid();
        var prefix = "typed-" + Guid.NewGuid().ToString("N");
        // Uploads as PmoResults files of a Pmo object, passed as query parameters.
        var types = $"WithType?objectTypeId={(int)AppObjectTypes.Pmo}&fileTypeId={(int)AppFileTypes.PmoResults}";
        await Upload(objUid, prefix + "-1.txt", "1"u8.ToArray(), types);
        await Upload(objUid, prefix + "-2.txt", "2"u8.ToArray(), types);

        // Both uploads are found under PmoResults, and none under another file type of the same
        // object.
        Assert.Equal(2, (await _client.GetFromJsonAsync<DocFile[]>($"{Api}/Object/{objUid}?fileTypeId={(int)AppFileTypes.PmoResults}")).Length);
        Assert.Empty(await _client.GetFromJsonAsync<DocFile[]>($"{Api}/Object/{objUid}?fileTypeId={(int)AppFileTypes.PmoReferrals}"));

        // Count is the page size. LazyCount returns 2, so it counts every match rather than the
        // one-row page.
        var args = new LazyLoadArgs { Count = 1, Filters = new() { ["name"] = new LazyLoadFilter { ConditionName = "startsWith", Value = prefix } } };
        var count = await _client.PostAsJsonAsync($"{Api}/LazyCount?objectType={(int)AppObjectTypes.Pmo}", args);
        Assert.Equal(2, await count.Content.ReadFromJsonAsync<int>());

        // Reads the link rows straight from the database. Each must record the signed-in user as
        // author and the user's MainOrg as organization.
        using var scope = _fixture.Factory.Services.CreateScope();
        var links = scope.ServiceProvider.GetRequiredService<sphereContext>().AppObjectFile.Where(x => x.ObjectUid == objUid).ToArray();
        Assert.All(links, x => Assert.Equal((_fixture.User.Uid, _fixture.User.MainOrg), (x.AuthorUid, x.OrganizationUid)));
    }

    [Fact]
    public async Task Preview_of_a_docx_is_a_pdf()
    {
        // Builds a minimal docx in memory: the content-types part, the package relationship to
        // word/document.xml, and a document with one paragraph.
        var docx = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when the
        // zip's central directory is written.
        using (var zip = new ZipArchive(docx, ZipArchiveMode.Create, true))
        {
            foreach (var (name, xml) in new[]
                     {
                         ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
                         ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
                         ("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Preview</w:t></w:r></w:p></w:body></w:document>")
                     })
            {
                // In Create mode only one entry may be open at a time, so each writer is disposed
                // before the next entry is created.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(xml);
            }
        }

        var file = await Upload(Guid.NewGuid(), "preview.docx", docx.ToArray());

        var pdf = await _client.GetByteArrayAsync($"{Api}/{file.Uid}/Preview");
        // The first four bytes of the answer are the PDF header.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Contains("file.docx", _fixture.Converted);
    }

    [Fact]
    public async Task Archive_for_an_object_holds_its_files()
    {
        var objUid = Guid.NewGuid();
        await Upload(objUid, "a.txt", "AAA"u8.ToArray());
        await Upload(objUid, "b.txt", "BBB"u8.ToArray());

        using var zip = new ZipArchive(await _client.GetStreamAsync($"{Api}/Object/{objUid}/Archive"));
        // Each entry becomes "name:content", sorted so that the order of entries in the zip does
        // not matter.
        Assert.Equal(new[] { "a.txt:AAA", "b.txt:BBB" },
            zip.Entries.Select(x => x.Name + ":" + new StreamReader(x.Open()).ReadToEnd()).OrderBy(x => x));
    }

    [Fact]
    public async Task Deleted_file_is_hidden()
    {
        var objUid = Guid.NewGuid();
        var file = await Upload(objUid, "deleted.txt", "gone"u8.ToArray());

        (await _client.DeleteAsync($"{Api}/{file.Uid}")).EnsureSuccessStatusCode();

        // After deletion the plain listing is empty and Info answers 404, but WithDeleted still
        // returns the file, with Deleted set.
        Assert.Empty(await _client.GetFromJsonAsync<DocFile[]>($"{Api}/Object/{objUid}"));
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}/{file.Uid}/Info")).StatusCode);
        Assert.True(Assert.Single(await _client.GetFromJsonAsync<DocFile[]>($"{Api}/Object/{objUid}/WithDeleted")).Deleted);
    }

    [Fact]
    public async Task Anonymous_call_gets_401()
    {
        // A client straight from the factory carries no sign-in.
        var response = await _fixture.Factory.CreateClient().GetAsync($"{Api}/Object/{Guid.NewGuid()}");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Chunk_that_does_not_match_the_hash_is_refused()
    {
        var content = "content"u8.ToArray();
        var objUid = Guid.NewGuid();
        // The registered hash is of "other", so the "content" chunk does not match it. That chunk
        // is refused with 404, and the file never becomes visible.
        var file = await AddFileInfo(objUid, "bad.txt", content, DocFile.CreateHash(new MemoryStream("other"u8.ToArray())));

        Assert.Equal(HttpStatusCode.NotFound, (await AddFileChunk(file.Uid, 0, content)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}/{file.Uid}/Info")).StatusCode);
        // Nor is it listed with the object's files (nor zipped with them)
        Assert.Empty(await _client.GetFromJsonAsync<DocFile[]>($"{Api}/Object/{objUid}"));
    }
}
