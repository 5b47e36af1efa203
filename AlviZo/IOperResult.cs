/*
 * Gives an operation's outcome as an OPER_STATE value, as text, and as a flag.
 */
namespace AlviZo
{
    public interface IOperResult
    {
        OPER_STATE Result { get; }

        string StrResult { get; }

        bool IsOKOrSkip { get; }
    }
}
