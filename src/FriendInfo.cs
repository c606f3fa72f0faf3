namespace AccountLogin
{
    internal class FriendInfo
    {
        public string Name;
        /// <summary>"friend", "incoming" or "outgoing".</summary>
        public string Status;
        public bool Online;
    }
}
