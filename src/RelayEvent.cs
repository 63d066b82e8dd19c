namespace UnityAC
{
    // One thing the relay thread hands to the dispatch thread.
    internal sealed class RelayEvent
    {
        public RelayEventKind Kind;
        /// <summary>
        /// Null for Connected-less kinds such as Disconnected; Code is set only for ERR replies.
        /// </summary>
        public string[] Fields;
        public string Code;
        public string Text;
    }
}
