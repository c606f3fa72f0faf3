namespace AccountLogin
{
    /// <summary>A registered user as the server lists them.</summary>
    internal class Member
    {
        public string Name;
        public bool Online;
    }
}
