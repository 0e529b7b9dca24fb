// Stand-in for CommonMark.NET, which no registry serves: hands the conversion on to the served Markdig.
namespace CommonMark
{
    public static class CommonMarkConverter
    {
        public static string Convert(string markdown) => Markdig.Markdown.ToHtml(markdown);
    }
}
