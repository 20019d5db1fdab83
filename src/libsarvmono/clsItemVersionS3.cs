/*
 * One stored object of a version: its id, URL, key and size.
 */
namespace libsarvmono
{
    public class clsItemVersionS3
    {
        public int IDVersion { get; set; }
        public string Url { get; set; }
        public string Key { get; set; }
        /// <summary>Size in bytes.</summary>
        public double Tamano { get; set; }
    }
}
