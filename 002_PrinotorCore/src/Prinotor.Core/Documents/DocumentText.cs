using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Prinotor.Core.Documents;

/// <summary>Reads the text out of a document for the search index: PDFs page by page, plain-text files as they are.</summary>
public static class DocumentText
{
    private static readonly HashSet<string> PlainText = new(StringComparer.OrdinalIgnoreCase)
    { ".txt", ".md", ".csv", ".log", ".json", ".xml" };

    /// <summary>Whether text can be read from files with this extension (".pdf" or "pdf").</summary>
    public static bool CanRead(string extension)
    {
        if (string.IsNullOrEmpty(extension)) return false;
        if (extension[0] != '.') extension = "." + extension;
        return extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) || PlainText.Contains(extension);
    }

    /// <summary>The document's text; empty when it has none (a PDF of scanned images). Throws when the file can't
    /// be opened or read.</summary>
    public static string Extract(string path)
    {
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return File.ReadAllText(path).Trim();
        using var pdf = PdfDocument.Open(path);
        var text = new StringBuilder();
        foreach (var page in pdf.GetPages())
            text.AppendLine(ContentOrderTextExtractor.GetText(page));
        return text.ToString().Trim();
    }
}
