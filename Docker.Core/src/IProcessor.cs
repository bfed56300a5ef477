/*
 * Receives the pieces Analyzer.Split produces, as text or hyperlink, in input order.
 */
namespace Docker.Core
{
    public interface IProcessor
    {
        void AddText(string text);
        void AddHyperlink(string text);
    }
}
