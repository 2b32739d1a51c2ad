/*
 * Tests document templates end to end. A .docx with tagged content controls is written into the
 * configured templates folder, and its row is added to Templates. OfficeEngine then fills the
 * fields from JSON data, and DocTemplatesService renders a PDF that is stored through the File
 * API. DocTemplatesFixture starts the File API fixture first, then builds a Main API factory that
 * sends its FileServer client to that API in process and shares its ConvertingServer address.
 * Disposal runs in reverse order. Other tests cover tables, lists and optional parts, and show
 * that missing data, version or template file give false or null.
 */
using System.Net.Http.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DocumentTemplates;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Configuration;
using Pelrinor.Sphere.Api.Main.Services.DocTemplates;
using Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files.Engine;
using Xunit;
using FileStartup = Pelrinor.Sphere.Api.File.Startup;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// The Main API whose "FileServer" client reaches the File API of <see cref="FileApiFixture"/> in
/// process, and whose converting server is that fixture's stand-in.
/// </summary>
public class MainWithFileApiFactory : MainApiFactory
{
    private readonly WebApplicationFactory<FileStartup> _files;

    public MainWithFileApiFactory(WebApplicationFactory<FileStartup> files)
    {
        _files = files;
    }

    /// <summary>
    /// ConvertingServer is read from the File API's own configuration, so both APIs use the same
    /// converting server. FileServer requests go to the in-memory test server's handler rather than
    /// the network.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
        .ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:ConvertingServer"] = _files.Services.GetRequiredService<IConfiguration>()["ConnectionStrings:ConvertingServer"]
        }))
        .ConfigureServices(services => services.AddHttpClient("FileServer")
            .ConfigurePrimaryHttpMessageHandler(() => _files.Server.CreateHandler()));
}

public class DocTemplatesFixture : IAsyncLifetime
{
    public FileApiFixture Files { get; } = new();

    public MainApiFactory Main { get; private set; }

    /// <summary>
    /// Files is initialised first because the Main factory is built from its Factory and reads that
    /// factory's configuration.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Files.InitializeAsync();
        Main = new MainWithFileApiFactory(Files.Factory);
    }

    /// <summary>
    /// Main is disposed before the File API its FileServer client reaches.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Main.DisposeAsync();
        await Files.DisposeAsync();
    }
}

/// <summary>
/// Document templates through DocTemplatesService and OfficeEngine as the Main API's container
/// builds them: a .docx whose fields are content controls tagged with the names of the values.
/// </summary>
public class DocTemplatesTests : IClassFixture<DocTemplatesFixture>
{
    private readonly DocTemplatesFixture _fixture;

    public DocTemplatesTests(DocTemplatesFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// A run-level content control whose tag names the value. ShowingPlaceholder marks its content
    /// as placeholder text, which filling replaces with the value.
    /// </summary>
    private static OpenXmlElement Field(string tag, OpenXmlElement content) =>
        new SdtRun(new SdtProperties(new Tag { Val = tag }, new ShowingPlaceholder()), new SdtContentRun(content));

    /// <summary>
    /// Space is set to Preserve so the label's trailing space survives, and the expected text keeps
    /// a space before each value.
    /// </summary>
    private static Paragraph Line(string label, string tag) =>
        new(new Run(new Text(label) { Space = SpaceProcessingModeValues.Preserve }), Field(tag, new Run(new Text("…"))));

    /// <summary>
    /// A .docx in the templates folder of the settings; returns the name it is stored under.
    /// </summary>
    private string WriteTemplate(params OpenXmlElement[] body)
    {
        // The folder comes from the same DocTemplatesConfiguration the engine uses, so the
        // template is found by the bare name stored in TemplateFilePath.
        var root = _fixture.Main.Services.GetRequiredService<IOptions<DocTemplatesConfiguration>>().Value.Root;
        Directory.CreateDirectory(root);
        // A fresh Guid name per template keeps tests from overwriting each other's files.
        var name = Guid.NewGuid() + ".docx";
        // The package is written out when it is disposed at the end of the method, before callers
        // use the name.
        using var document = WordprocessingDocument.Create(Path.Combine(root, name), WordprocessingDocumentType.Document);
        document.AddMainDocumentPart().Document = new Document(new Body(body));
        return name;
    }

    private async Task<Templates> AddTemplate(string meta, string file)
    {
        // The name is made unique and the template enabled. Template carries the JSON description
        // of the fields.
        var template = new Templates { Uid = Guid.NewGuid(), Name = "Act " + Guid.NewGuid(), Template = meta, TemplateFilePath = file, IsEnabled = true };
        // Saved through the context directly; the generated Id is then read from the same template
        // object.
        await _fixture.Main.InScope<sphereContext, int>(db =>
        {
            db.Templates.Add(template);
            return db.SaveChangesAsync();
        });
        return template;
    }

    /// <summary>
    /// Builds the fill commands from the template's description and the data, renders the .docx,
    /// and returns the body's InnerText. That text joins all text nodes with no separators between
    /// paragraphs.
    /// </summary>
    private async Task<string> Fill(Templates template, string data)
    {
        var path = Path.Combine(_fixture.Main.Services.GetRequiredService<IOptions<DocTemplatesConfiguration>>().Value.Root, template.TemplateFilePath);
        await using var stream = await _fixture.Main.InScope<OfficeEngine, Stream>(engine =>
            engine.CreateDocumentFromTemplate(path, TemplateCommandsBuilderFactory.CreateBuilder(template, data), CancellationToken.None));
        using var document = WordprocessingDocument.Open(stream, false);
        return document.MainDocumentPart!.Document.Body!.InnerText;
    }

    /// <summary>
    /// The description names fields in lower case (customer) while the tags are capitalised
    /// (Customer), and the data uses the description's names.
    /// </summary>
    private const string Meta = """{"type":"root","subType":[{"name":"customer","type":"string","isRequired":true},{"name":"total","type":"string"}]}""";

    [Fact]
    public async Task A_docx_template_is_filled_from_data_and_stored_as_pdf_in_the_file_api()
    {
        var template = await AddTemplate(Meta, WriteTemplate(Line("Заказчик: ", "Customer"), Line("Сумма: ", "Total")));
        const string data = """{"customer":"ООО Ромашка","total":"1 500"}""";
        // Each "…" placeholder is replaced by its value, and the two paragraphs' text runs
        // together.
        Assert.Equal("Заказчик: ООО РомашкаСумма: 1 500", await Fill(template, data));

        var objUid = Guid.NewGuid();
        // DocumentVersUid is the object the stored PDF is listed under in the File API.
        var stored = await _fixture.Main.InScope<DocTemplatesService, JsonTemplateData>(s => s.AddTemplateData(new JsonTemplateData
        {
            TemplateId = template.Id, DateCreate = DateTime.Now, AuthorUid = Guid.NewGuid(), DocumentVersUid = objUid,
            TemplateData = System.Text.Json.JsonDocument.Parse(data).RootElement
        }));

        // The File API wants the caller's sign-in, which FilesService hands on from the request
        var files = SphereSignIn.CreateClient(_fixture.Files.Factory, _fixture.Files.Login);
        var request = new DefaultHttpContext();
        request.Request.Headers.Cookie = files.DefaultRequestHeaders.GetValues("Cookie").Single();
        _fixture.Main.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = request;

        Assert.True(await _fixture.Main.InScope<DocTemplatesService, bool>(s => s.CreateDocument(stored.Id)));
        // The PDF is listed under the version Uid and named after the template with a .pdf
        // extension.
        var file = Assert.Single(await files.GetFromJsonAsync<DocFile[]>($"api/Files/v2/Object/{objUid}"));
        Assert.Equal(template.Name + ".pdf", file.Name);
        // A PDF file starts with the ASCII bytes "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString((await files.GetByteArrayAsync($"api/Files/v2/{file.Uid}"))[..4]));
    }

    [Fact]
    public async Task A_table_gets_a_row_for_each_data_row_a_list_a_paragraph_for_each_value_and_an_option_shows_when_set()
    {
        // One template row with RowNum and Name fields. The $Table tag repeats it for each item,
        // and RowNum counts from 1.
        var row = new TableRow(new TableCell(new Paragraph(Field("RowNum", new Run(new Text("№"))))),
            new TableCell(new Paragraph(Field("Name", new Run(new Text("Наименование"))))));
        // With urgent set to false, the $Optional(Urgent) paragraph is dropped and the
        // $Optional(UrgentNot) paragraph is kept.
        var template = await AddTemplate(
            """{"type":"root","subType":[{"name":"items","type":"table","subType":[{"name":"name","type":"string"}]},{"name":"notes","type":"string[]"},{"name":"urgent","type":"bool"}]}""",
            WriteTemplate(new SdtBlock(new SdtProperties(new Tag { Val = "$Table(Items)" }), new SdtContentBlock(new Table(row))),
                new Paragraph(Field("$List(Notes)", new Run(new Text("-")))),
                new Paragraph(Field("$Optional(Urgent)", new Run(new Text("СРОЧНО")))),
                new Paragraph(Field("$Optional(UrgentNot)", new Run(new Text("в обычном порядке"))))));

        // Traced: the rows give "1Стол" and "2Стул", each note becomes its own paragraph, and only
        // the UrgentNot text follows them.
        Assert.Equal("1Стол2Стулпервоевтороев обычном порядке",
            await Fill(template, """{"items":[{"name":"Стол"},{"name":"Стул"}],"notes":["первое","второе"],"urgent":false}"""));
    }

    [Fact]
    public async Task A_document_is_not_made_without_its_data_its_version_or_its_template_file()
    {
        // The template row names a file that was never written.
        var template = await AddTemplate(Meta, "missing-" + Guid.NewGuid() + ".docx");
        var noFile = await _fixture.Main.InScope<DocTemplatesService, JsonTemplateData>(s => s.AddTemplateData(new JsonTemplateData
        {
            TemplateId = template.Id, DateCreate = DateTime.Now, AuthorUid = Guid.NewGuid(), DocumentVersUid = Guid.NewGuid(),
            TemplateData = System.Text.Json.JsonDocument.Parse("""{"customer":"А"}""").RootElement
        }));
        // No DocumentVersUid is given, so the data has no version for the document to be filed
        // under.
        var noVersion = await _fixture.Main.InScope<DocTemplatesService, JsonTemplateData>(s => s.AddTemplateData(new JsonTemplateData
        {
            TemplateId = template.Id, DateCreate = DateTime.Now, AuthorUid = Guid.NewGuid(),
            TemplateData = System.Text.Json.JsonDocument.Parse("""{"customer":"А"}""").RootElement
        }));

        Assert.False(await _fixture.Main.InScope<DocTemplatesService, bool>(s => s.CreateDocument(noFile.Id)));
        Assert.False(await _fixture.Main.InScope<DocTemplatesService, bool>(s => s.CreateDocument(noVersion.Id)));
        // The cast picks the nullable overload; a null Id gives false here and null from
        // GetTemplate.
        Assert.False(await _fixture.Main.InScope<DocTemplatesService, bool>(s => s.CreateDocument((int?)null)));
        Assert.Null(await _fixture.Main.InScope<DocTemplatesService, JsonTemplate>(s => s.GetTemplate((int?)null)));
        Assert.Null(await _fixture.Main.InScope<DocTemplatesService, JsonTemplateData>(s => s.AddTemplateData(null)));
    }
}
