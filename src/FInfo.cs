using System.IO;

namespace SelmeVex
{
    /// <summary>
    /// One file of the transfer: names, checksum, size, chunk count and the open streams.
    /// </summary>
    public class FInfo
    {
        public int _Prog;
        public string _NameFileOrig = "";
        public string _NameFileDest = "";
        public string _ChecksumFile = "";
        public FileInfo _Info;
        public long _size;
        public int _NumChunk;
        public BinaryReader _File_reader;
        public BinaryWriter _File_writer;
    }
}
