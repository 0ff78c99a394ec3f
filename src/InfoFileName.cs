namespace SelmeVex
{
    /// <summary>
    /// Source and destination names of one line of the file list.
    /// </summary>
    class InfoFileName
    {
        public string _original_name;
        public string _destination_name;
    }
}
