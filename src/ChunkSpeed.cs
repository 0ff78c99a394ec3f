namespace SelmeVex
{
    /// <summary>
    /// Chunk lengths in bytes, from the fastest line to the slowest. A chunk plus its 10-character
    /// header and the 82-character relay prefix fits one UDP datagram.
    /// </summary>
    static class ChunkSpeed
    {
        public const int VeryFast = 61440;
        public const int Fast = 32768;
        public const int Medium = 16384;
        public const int Slow = 8192;
        public const int VerySlow = 4096;
    }
}
