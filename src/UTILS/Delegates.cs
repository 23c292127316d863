/*
 * Pairs a bool-returning action with a text string.
 */
namespace UTILS
{
    public delegate bool BoolAction();

    public struct ActionData
    {
        public BoolAction action;
        public string text;
    }
}
