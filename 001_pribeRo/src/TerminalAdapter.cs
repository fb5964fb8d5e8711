namespace pribeRo
{
    /// <summary>
    /// Reponse.status values of a reply: End for a one-byte answer, Success for a longer one.
    /// </summary>
    public class TerminalAdapter
    {
        public enum STATUS
        {
            End = 2,
            Success = 3
        }
    }
}
