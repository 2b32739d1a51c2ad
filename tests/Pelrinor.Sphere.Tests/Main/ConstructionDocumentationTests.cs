/*
 * Integration tests for the Main API's construction documentation endpoints, driven over HTTP by a
 * client signed in as one author. The fixture starts the File API in-process, routes the Main
 * API's "FileServer" HTTP client to it, and stores the author in the Main database before any test
 * runs. Uploads go through the Main API's FilesService inside a hand-built request context that
 * carries the author's File API cookie. The tests can then list files through Main and read their
 * bytes back from the File API. Project codes and logins carry fresh Guids, so the tests' filters
 * and lookups stay on their own rows in the shared databases.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Files;
using Xunit;
using MainStartup = Pelrinor.Sphere.Api.Main.Startup;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// The Main API whose "FileServer" client reaches the File API started in-process, and an author
/// signed in to both.
/// </summary>
public class ConstructionDocumentationFixture : IAsyncLifetime
{
    /// <summary>
    /// Started first in InitializeAsync and disposed last, because Main's "FileServer" handler is
    /// taken from its test server.
    /// </summary>
    public FileApiFixture Files { get; } = new();

    /// <summary>
    /// Set only in InitializeAsync, so it is null until the fixture is initialised.
    /// </summary>
    public WebApplicationFactory<MainStartup> Main { get; private set; }

    /// <summary>
    /// A fresh Uid and a Guid-suffixed login keep the author from colliding with any other user row
    /// in the database.
    /// </summary>
    public SecUser Author { get; } = new() { Uid = Guid.NewGuid(), Login = $"cda-author-{Guid.NewGuid():N}" };

    public async Task InitializeAsync()
    {
        // Must finish before Main is built, because the handler factory below reads
        // Files.Factory.Server whenever a "FileServer" client is created.
        await Files.InitializeAsync();
        // ConfigureTestServices runs after the app's own registrations. This replaces the named
        // client's primary handler with the File API test server's in-memory handler, so calls
        // never leave the process.
        Main = new MainApiFactory().WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddHttpClient("FileServer").ConfigurePrimaryHttpMessageHandler(() => Files.Factory.Server.CreateHandler())));
        // The author must exist as a SecUser in Main's database, because a signed-in login with no
        // user row is answered 401, as the last test shows.
        using var scope = Main.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<sphereContext>();
        db.SecUser.Add(Author);
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync()
    {
        // Main goes first because its "FileServer" clients point at the File API server.
        await Main.DisposeAsync();
        await Files.DisposeAsync();
    }

    /// <summary>
    /// Uploads a file to the folder through the Main API's FilesService, in a request of the author.
    /// </summary>
    public async Task<DocFile> Upload(Guid folderUid, string name, byte[] content)
    {
        // A fresh scope gives FilesService its own scoped dependencies and an accessor whose
        // context is set only for this call.
        using var scope = Main.Services.CreateScope();
        // Single() throws unless the File API client carries exactly one Cookie header value. That
        // value is reused so that FilesService's calls to the File API are made as the author.
        var cookie = SphereSignIn.CreateClient(Files.Factory, Author.Login).DefaultRequestHeaders.GetValues("Cookie").Single();
        // Without a request context FilesService would have no cookie to pass on. The accessor
        // keeps the context for the current async flow, which the awaited UploadFile call
        // continues.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { Request = { Headers = { Cookie = cookie } } };
        // The content goes in wrapped in ShortReadStream, so the upload path must keep reading
        // until the stream ends rather than rely on one read.
        return await scope.ServiceProvider.GetRequiredService<FilesService>()
            .UploadFile(new ShortReadStream(content), Author.Uid, name, folderUid);
    }

    /// <summary>
    /// Hands out at most 4 bytes a read, as a request or network stream may.
    /// </summary>
    private class ShortReadStream(byte[] content) : MemoryStream(content)
    {
        /// <summary>
        /// Only this Memory&lt;byte&gt; overload is cut down; Read and the byte[] ReadAsync
        /// overload still fill the whole buffer. For the 8 UTF-8 bytes of "план" this takes two
        /// reads of 4 bytes and a third read that returns 0.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            base.ReadAsync(buffer[..Math.Min(4, buffer.Length)], ct);
    }
}

/// <summary>
/// Each test calls the Main API as the fixture's author through _client, and tests that need
/// another identity build their own clients.
/// </summary>
public class ConstructionDocumentationTests : IClassFixture<ConstructionDocumentationFixture>
{
    private const string Api = "/api/ConstructionDocumentation/v2";
    private readonly ConstructionDocumentationFixture _fixture;
    private readonly HttpClient _client;

    public ConstructionDocumentationTests(ConstructionDocumentationFixture fixture)
    {
        _fixture = fixture;
        _client = SphereSignIn.CreateClient(fixture.Main, fixture.Author.Login);
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-2xx answer, so calls that are expected to fail use
    /// _client directly and check the status.
    /// </summary>
    private async Task<T> Post<T>(string action, object body)
    {
        var response = await _client.PostAsJsonAsync($"{Api}/{action}", body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// GetFromJsonAsync also throws on a non-success status, so the 404 checks go through
    /// _client.GetAsync instead.
    /// </summary>
    private Task<T> Get<T>(string query) => _client.GetFromJsonAsync<T>($"{Api}/{query}");

    /// <summary>
    /// The Guid in Code makes each project unique, so the code "equals" filter in the first test
    /// matches exactly one row even when other tests' projects are in the database.
    /// </summary>
    private Task<CdaProject> AddProject() => Post<CdaProject>("AddProject",
        new CdaProject { Name = "Корпус 1", Code = $"CDA-{Guid.NewGuid():N}", AuthorUid = _fixture.Author.Uid });

    private Task<CdaFolder> AddFolder(CdaProject project, int sectionId, Guid? parentUid = null) => Post<CdaFolder>("AddFolder",
        new CdaFolder { Name = $"Раздел {sectionId}", ProjectId = project.Id, SectionId = sectionId, ParentUid = parentUid, AuthorUid = _fixture.Author.Uid });

    [Fact]
    public async Task Projects_are_their_authors_and_listed_lazily()
    {
        var project = await AddProject();

        Assert.Equal(project.Code, (await Get<CdaProject>($"GetProject?id={project.Id}")).Code);
        // The same args drive both the page and the count, so GetProjectsLazy and GetProjectsCount
        // must apply the code filter the same way.
        var args = new LazyLoadArgs { Filters = new() { ["code"] = new LazyLoadFilter { ConditionName = "equals", Value = project.Code } } };
        Assert.Equal(project.Id, Assert.Single(await Post<CdaProject[]>("GetProjectsLazy", args)).Id);
        Assert.Equal(1, await Post<int?>("GetProjectsCount", args));

        // A second real user that gets past authentication, unlike the unknown login of the last
        // test.
        var other = new SecUser { Uid = Guid.NewGuid(), Login = $"cda-other-{Guid.NewGuid():N}" };
        using (var scope = _fixture.Main.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<sphereContext>();
            db.SecUser.Add(other);
            await db.SaveChangesAsync();
        }
        var stranger = SphereSignIn.CreateClient(_fixture.Main, other.Login);
        // Another user's project reads as absent: 404 rather than 403, an empty folder list and a
        // count of 0, so nothing shows that it exists.
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.GetAsync($"{Api}/GetProject?id={project.Id}")).StatusCode);
        Assert.Empty(await stranger.GetFromJsonAsync<CdaFolder[]>($"{Api}/GetFolders?projectId={project.Id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.PostAsJsonAsync($"{Api}/UpdateProject", project)).StatusCode);
        Assert.Equal(0, await (await stranger.PostAsJsonAsync($"{Api}/GetProjectsCount", args)).Content.ReadFromJsonAsync<int?>());
    }

    [Fact]
    public async Task Files_of_a_project_are_listed_per_project_and_per_section_and_their_content_reads_back()
    {
        var project = await AddProject();
        // Tuple elements are awaited left to right, so section 1's folder is created before
        // section 2's.
        var (first, second) = (await AddFolder(project, 1), await AddFolder(project, 2));
        Assert.Equal(2, (await Get<CdaFolder[]>($"GetFolders?projectId={project.Id}")).Length);
        Assert.Equal(first.Uid, Assert.Single(await Get<CdaFolder[]>($"GetFoldersForSection?projectId={project.Id}&sectionId=1")).Uid);
        Assert.Equal(second.Name, (await Get<CdaFolder>($"GetFolder?uid={second.Uid}")).Name);

        // These uploads go through the fixture rather than _client, so the files reach the File
        // API by way of Main's FilesService.
        var plan = await _fixture.Upload(first.Uid, "plan.pdf", "план"u8.ToArray());
        var facade = await _fixture.Upload(second.Uid, "facade.pdf", "фасад"u8.ToArray());
        var info = await Post<CdaFileInfo>("AddFileInfo", new CdaFileInfo { FileUid = plan.Uid });
        info.IsSigned = true;
        await Post<CdaFileInfo>("UpdateFileInfo", info);
        Assert.True((await Get<CdaFileInfo>($"GetFileInfo?id={info.Id}")).IsSigned);

        // Both sides are ordered, so the check ignores the order in which the project's files are
        // listed.
        Assert.Equal(new[] { facade.Uid, plan.Uid }.Order(),
            (await Get<DocFile[]>($"GetFilesForProject?projectId={project.Id}")).Select(x => x.Uid).Order());
        Assert.Equal(plan.Uid, Assert.Single(await Get<DocFile[]>($"GetFilesForSection?projectId={project.Id}&sectionId=1")).Uid);
        var file = await Get<DocFile>($"GetFile?uid={plan.Uid}");
        Assert.Equal("plan.pdf", file.Name);
        // The file read through Main carries its name but a null Path.
        Assert.Null(file.Path);

        var fileApi = SphereSignIn.CreateClient(_fixture.Files.Factory, _fixture.Author.Login);
        // Reading the bytes straight from the File API shows that every 4-byte read of the upload
        // was sent.
        Assert.Equal("план"u8.ToArray(), await fileApi.GetByteArrayAsync($"api/Files/v2/{file.Uid}"));

        // DeleteFileInfo is a PATCH with no body and answers true, and the info then reads as 404.
        Assert.True(await (await _client.PatchAsync($"{Api}/DeleteFileInfo?id={info.Id}", null)).Content.ReadFromJsonAsync<bool>());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}/GetFileInfo?id={info.Id}")).StatusCode);
    }

    [Fact]
    public async Task Signatures_added_to_a_file_are_read_back()
    {
        // A random Uid with no uploaded file behind it, which AddSignatures accepts.
        var docFileUid = Guid.NewGuid();
        Assert.True(await Post<bool>("AddSignatures", new[]
        {
            new CdaSignatureInfo { DocFileUid = docFileUid, CertificatesThumbprint = "A1", SignDate = DateTime.Now },
            new CdaSignatureInfo { DocFileUid = docFileUid, CertificatesThumbprint = "B2", SignDate = DateTime.Now }
        }));

        var signatures = await Get<CdaSignatureInfo[]>($"GetSignatures?docFileUid={docFileUid}");
        // Thumbprints are ordered before comparing, and every returned row must carry a non-empty
        // Uid.
        Assert.Equal(new[] { "A1", "B2" }, signatures.Select(x => x.CertificatesThumbprint).Order());
        Assert.All(signatures, x => Assert.NotEqual(Guid.Empty, x.Uid));
    }

    [Fact]
    public async Task Folder_and_project_are_updated_and_deleted_with_their_files_info()
    {
        var project = await AddProject();
        var parent = await AddFolder(project, 1);
        // The file sits in a child folder, so the archive and delete checks below reach it only
        // through its parent.
        var child = await AddFolder(project, 1, parent.Uid);
        var file = await _fixture.Upload(child.Uid, "section.pdf", "раздел"u8.ToArray());
        var info = await Post<CdaFileInfo>("AddFileInfo", new CdaFileInfo { FileUid = file.Uid });

        parent.Name = "В архиве";
        parent.IsArchived = true;
        // Archiving the parent also marks as archived the info of a file one folder further down.
        Assert.True((await Post<CdaFolder>("UpdateFolder", parent)).IsArchived);
        Assert.True((await Get<CdaFileInfo>($"GetFileInfo?id={info.Id}")).IsArchived);
        Assert.Equal("В архиве", (await Get<CdaFolder>($"GetFolder?uid={parent.Uid}")).Name);

        project.Name = "Корпус 2";
        Assert.Equal("Корпус 2", (await Post<CdaProject>("UpdateProject", project)).Name);
        Assert.Equal("Корпус 2", (await Get<CdaProject>($"GetProject?id={project.Id}")).Name);

        // Deleting the parent also removes its child folder and the child's file info.
        Assert.True(await Post<bool>("DeleteFolder", parent));
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}/GetFolder?uid={child.Uid}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}/GetFileInfo?id={info.Id}")).StatusCode);

        // After the parent's deletion this is the project's only folder, which is what
        // Assert.Single below counts.
        await AddFolder(project, 2);
        // Another user's delete leaves the project as it is
        var other = new SecUser { Uid = Guid.NewGuid(), Login = $"cda-other-{Guid.NewGuid():N}" };
        using (var scope = _fixture.Main.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<sphereContext>();
            db.SecUser.Add(other);
            await db.SaveChangesAsync();
        }
        // A stranger's DeleteProject is answered 404 and leaves the folder in place; only the
        // author's call then removes the project and its folders.
        Assert.Equal(HttpStatusCode.NotFound, (await SphereSignIn.CreateClient(_fixture.Main, other.Login).PostAsJsonAsync($"{Api}/DeleteProject", project)).StatusCode);
        Assert.Single(await Get<CdaFolder[]>($"GetFolders?projectId={project.Id}"));
        Assert.True(await Post<bool>("DeleteProject", project));
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}/GetProject?id={project.Id}")).StatusCode);
        Assert.Empty(await Get<CdaFolder[]>($"GetFolders?projectId={project.Id}"));
    }

    [Fact]
    public async Task Calls_on_what_does_not_exist_or_without_a_user_are_refused()
    {
        // A client with no sign-in at all is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _fixture.Main.CreateClient().GetAsync($"{Api}/GetProject?id=1")).StatusCode);
        var nobody = SphereSignIn.CreateClient(_fixture.Main, $"nobody-{Guid.NewGuid():N}");
        Assert.Equal(HttpStatusCode.Unauthorized, (await nobody.GetAsync($"{Api}/GetFilesForProject?projectId=1")).StatusCode);

        // ProjectId -1 and a fresh Uid match nothing, so add, update and delete of this folder all
        // answer 404.
        var missing = new CdaFolder { Uid = Guid.NewGuid(), Name = "Нет", ProjectId = -1, AuthorUid = _fixture.Author.Uid };
        foreach (var action in new[] { "AddFolder", "UpdateFolder", "DeleteFolder" })
            Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync($"{Api}/{action}", missing)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync($"{Api}/UpdateFileInfo", new CdaFileInfo { Id = -1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PatchAsync($"{Api}/DeleteFileInfo?id=-1", null)).StatusCode);
        // Id -1 and a new Guid likewise give 404 for file info, project and file.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync($"{Api}/DeleteProject", new CdaProject { Id = -1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}/GetFile?uid={Guid.NewGuid()}")).StatusCode);
    }
}
