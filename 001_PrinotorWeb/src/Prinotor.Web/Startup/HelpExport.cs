namespace Prinotor.Web.Services;

/// <summary><c>--export-help file</c>: writes every help topic to a Markdown file.</summary>
public static class HelpExport
{
    public static void Write(string path)
    {
        var text = new System.Text.StringBuilder("# Prinotor help\n");
        foreach (var topic in AppGuide.Topics)
            text.Append("\n## ").Append(topic.Section).Append("\n\n").Append(topic.Text).Append('\n');
        File.WriteAllText(path, text.ToString());
    }
}
