/*
 * What is known of one S3 object, plus the IDVersion and IDRegistro it is linked to; no logic.
 */
using System;

namespace libsarvmono
{
    public class clsS3Item
    {
        public string Key { get; set; }
        public int IDVersion { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
        public DateTime LastModified { get; set; }
        public long Size { get; set; }
        public ulong IDRegistro { get; set; }
    }
}
