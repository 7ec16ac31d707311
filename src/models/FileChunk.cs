namespace appupdatercore.models
{
    /// <summary>
    /// One piece of a patch, with the Base64 SHA-256 of its bytes.
    /// </summary>
    public class FileChunk
    {
        public long Size { get; set; }
        public string Signature { get; set; }
        public bool Valid { get; set; }

        public override string ToString()
        {
            return "size=" + Size + ", signature=" + Signature + ", valid=" + Valid;
        }
    }
}
