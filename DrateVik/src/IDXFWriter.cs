/*
 * Declares a sink for formatted output lines, plus a flag asking for verbose output.
 */
namespace DrateVik
{
    public interface IDXFWriter
    {

        void PutLine(string fmt, params object[] args);

        bool VerboseOutput { get; }

    }
}
