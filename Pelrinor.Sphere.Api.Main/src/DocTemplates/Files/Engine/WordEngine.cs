/*
 * Fills a Word template in memory. The template file is copied into a MemoryStream and opened for
 * editing through Open XML. Each command is then applied in turn to the main body and to every
 * header and footer part. Apply finds the content controls whose tag equals the command's name
 * and, by the command's type, fills a table, repeats a list paragraph, removes a false flag's
 * field or replaces text. SetText is the shared step that writes a value into a control. The
 * stream is rewound and handed to the caller, who must dispose it.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Pelrinor.Sphere.Api.Data.DocumentTemplates;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Commands;

namespace Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files.Engine;

/// <summary>
/// Заполняет .docx через Open XML. Поле шаблона - элемент управления содержимым, тег которого -
/// имя команды: строка подставляется в поле; "$Optional(...)" оставляет поле при true и убирает
/// при false; "$List(...)" повторяет абзац поля для каждого значения; "$Table(...)" - поле у
/// таблицы, строка которой с полями столбцов повторяется для каждой строки данных.
/// </summary>
public class WordEngine : IWordEngine
{
    private const string TablePrefix = "$Table(";

    public async Task<Stream> CreateWordDocument(string templateFilePath, IEnumerable<ITemplateCommand> commands, CancellationToken ct)
    {
        var stream = new MemoryStream();
        await using (var file = File.OpenRead(templateFilePath))
            await file.CopyToAsync(stream, ct);

        // Disposing the package at the end of this block writes the edited parts back into the
        // MemoryStream, which is why the stream is rewound only after the block closes.
        using (var document = WordprocessingDocument.Open(stream, true))
        {
            var main = document.MainDocumentPart!;
            var roots = new OpenXmlElement[] { main.Document }
                .Concat(main.HeaderParts.Select(x => x.Header))
                .Concat(main.FooterParts.Select(x => x.Footer))
                .ToArray();
            // Commands form the outer loop, so each command finishes in the body, headers and
            // footers before the next one runs, and a later command sees the rows and paragraphs
            // cloned by an earlier one.
            foreach (var command in commands)
                foreach (var root in roots)
                    Apply(root, command);
        }

        stream.Position = 0;
        return stream;
    }

    private static string Tag(SdtElement field) => field.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value;

    private static void Apply(OpenXmlElement root, ITemplateCommand command)
    {
        // Поля столбцов таблицы заполняет только её команда
        var fields = root.Descendants<SdtElement>()
            .Where(x => Tag(x) == command.Name
                        && !x.Ancestors<SdtElement>().Any(a => Tag(a)?.StartsWith(TablePrefix) == true))
            .ToArray();

        // The matches are copied into an array first, because filling, cloning or removing fields
        // changes the tree that Descendants walks.
        foreach (var field in fields)
        {
            switch (command)
            {
                case TemplateTableCommand table:
                    FillTable(field, table);
                    break;
                case TemplateMarkedListCommand list:
                    var paragraph = field is SdtBlock ? field.Descendants<Paragraph>().First() : field.Ancestors<Paragraph>().First();
                    foreach (var value in list.Parameter)
                    {
                        // Each copy goes in before the original paragraph, so values keep their
                        // order: for values a and b the body reads a, b, and then the original is
                        // removed; an empty list only removes the paragraph.
                        var copy = paragraph.InsertBeforeSelf((Paragraph)paragraph.CloneNode(true));
                        SetText(copy.Descendants<SdtElement>().FirstOrDefault(x => Tag(x) == list.Name) ?? (OpenXmlElement)copy, value);
                    }
                    paragraph.Remove();
                    break;
                case ITemplateCommand<bool> flag:
                    if (!flag.Parameter)
                        field.Remove();
                    break;
                default:
                    SetText(field, command.Parameter?.ToString() ?? string.Empty);
                    break;
            }
        }
    }

    private static void FillTable(SdtElement field, TemplateTableCommand table)
    {
        var wordTable = field.Descendants<Table>().FirstOrDefault() ?? field.Ancestors<Table>().First();
        var templateRow = wordTable.Elements<TableRow>()
            .First(row => row.Descendants<SdtElement>().Any(x => table.Columns.Contains(Tag(x))));

        // The longest column sets the row count: with columns of 2 and 3 values, 3 rows are made
        // and the third cell of the shorter column is left empty.
        var rowsCount = table.Columns.Max(x => table[x].Count);
        for (var i = 0; i < rowsCount; i++)
        {
            var row = templateRow.InsertBeforeSelf((TableRow)templateRow.CloneNode(true));
            foreach (var cell in row.Descendants<SdtElement>().Where(x => table.Columns.Contains(Tag(x))).ToArray())
            {
                var column = table[Tag(cell)];
                SetText(cell, i < column.Count ? column[i].Parameter?.ToString() ?? string.Empty : string.Empty);
            }
        }
        templateRow.Remove();
    }

    /// <summary>
    /// Текст поля или абзаца заменяется значением, подсказка поля снимается
    /// </summary>
    private static void SetText(OpenXmlElement element, string value)
    {
        var texts = element.Descendants<Text>().ToList();
        if (texts.Count == 0)
        {
            var holder = element as Paragraph ?? element.Descendants<Paragraph>().FirstOrDefault()
                ?? (OpenXmlElement)element.Descendants<SdtContentRun>().First();
            texts.Add(holder.AppendChild(new Run(new Text())).GetFirstChild<Text>()!);
        }

        texts[0].Text = value;
        texts[0].Space = SpaceProcessingModeValues.Preserve;
        foreach (var text in texts.Skip(1))
            text.Text = string.Empty;

        foreach (var placeholder in element.Descendants<ShowingPlaceholder>().ToArray())
            placeholder.Remove();
    }
}
