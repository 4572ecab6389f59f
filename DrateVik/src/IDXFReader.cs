/*
 * Declares a line and token reader that can peek before consuming, and report errors against a
 * line number, item or token.
 */
namespace DrateVik
{
    public interface IDXFReader
    {
        string GetLine();

        void OnError(string msg, int line = -1);
        void OnError(string msg, DXFItem i);
        void OnError(string msg, DXFToken t);

        int LineNumber
        {
            get;
        }

        DXFToken NextToken();
        DXFToken PeekToken();
    }
}
