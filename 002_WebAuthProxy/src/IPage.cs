/*
 * Lets the master page ask a content page which menu entry to highlight.
 */
namespace WebAuthProxy
{
    public enum ActivePage
    {
        Home = 0,
        Configuration = 1,
    }

    public interface IPage
    {
        ActivePage ActivePage { get; }
    }
}
