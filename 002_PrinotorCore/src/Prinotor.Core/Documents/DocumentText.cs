using System.IO.Compression;
using System.Text;
using System.Xml;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Prinotor.Core.Documents;

/// <summary>Reads the text out of a document for the search index: PDFs page by page, plain-text files as they are,
/// Word, Excel and PowerPoint (Office Open XML), OpenDocument and EPUB files from the XML parts that hold their text.</summary>
public static class DocumentText
{
    private static readonly HashSet<string> PlainText = new(StringComparer.OrdinalIgnoreCase)
    { ".txt", ".md", ".csv", ".log", ".json", ".xml" };

    /// <summary>Zipped XML formats: the start (or, for EPUB, the end) of the names of the parts that hold the text.</summary>
    private static readonly Dictionary<string, string> Zipped = new(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = "word/document.xml", [".xlsx"] = "xl/sharedStrings.xml", [".pptx"] = "ppt/slides/slide",
        [".odt"] = "content.xml", [".ods"] = "content.xml", [".odp"] = "content.xml", [".epub"] = "html",
    };

    /// <summary>Elements that end a line of text: paragraphs, cells, shared strings, line breaks.</summary>
    private static readonly HashSet<string> LineEnds = ["p", "h", "si", "tc", "c", "br", "tab", "li", "td", "div", "title"];

    /// <summary>Whether text can be read from files with this extension (".pdf" or "pdf").</summary>
    public static bool CanRead(string extension)
    {
        if (string.IsNullOrEmpty(extension)) return false;
        if (extension[0] != '.') extension = "." + extension;
        return extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) || PlainText.Contains(extension) || Zipped.ContainsKey(extension);
    }

    /// <summary>The document's text; empty when it has none (a PDF of scanned images). Throws when the file can't
    /// be opened or read.</summary>
    public static string Extract(string path)
    {
        if (Zipped.TryGetValue(Path.GetExtension(path), out var part))
            return FromZip(path, part);
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return File.ReadAllText(path).Trim();
        using var pdf = PdfDocument.Open(path);
        var text = new StringBuilder();
        foreach (var page in pdf.GetPages())
            text.AppendLine(ContentOrderTextExtractor.GetText(page));
        return text.ToString().Trim();
    }

    /// <summary>The text nodes of the parts named so, a line per paragraph or cell.</summary>
    private static string FromZip(string path, string part)
    {
        using var zip = ZipFile.OpenRead(path);
        var text = new StringBuilder();
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(part, StringComparison.OrdinalIgnoreCase)
                     || e.FullName.EndsWith(part, StringComparison.OrdinalIgnoreCase)))
        {
            using var xml = XmlReader.Create(entry.Open(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            while (xml.Read())
            {
                if (xml.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace) text.Append(xml.Value);
                else if ((xml.NodeType == XmlNodeType.EndElement || xml.IsEmptyElement) && LineEnds.Contains(xml.LocalName)) text.AppendLine();
            }
        }
        return text.ToString().Trim();
    }
}
