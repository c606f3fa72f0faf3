namespace AccountLogin
{
    /// <summary>One falling flake of the login window's snow, in client pixels.</summary>
    internal class Snowflake
    {
        public float X, Y, Radius, Speed, Drift, Phase, Rotation, Spin;
        public int Alpha;
    }
}
