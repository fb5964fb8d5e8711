/*
 * Reponse carries a request tag, status and reply bytes; MessageToSend wraps one for the priority
 * send queue.
 */
namespace pribeRo
{
    public class Reponse
    {
        public object Request { get; set; }
        /// <summary>
        /// 0 while pending, -1 after a timeout, or a TerminalAdapter.STATUS value once answered.
        /// </summary>
        public int status { get; set; }
        public byte[] message { get; set; }
    }

    public class MessageToSend
    {
        public int priority { get; set; }
        public Reponse response { get; set; }
        public string messageToSend { get; set; }
        public bool isResponse { get; set; }
    }
}
