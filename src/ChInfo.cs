namespace AccountLogin
{
    /// <summary>A channel of a guild.</summary>
    internal class ChInfo
    {
        public string Id;
        public string Name;
        /// <summary>"text" or "voice".</summary>
        public string Type;
    }
}
