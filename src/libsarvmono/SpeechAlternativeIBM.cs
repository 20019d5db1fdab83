/*
 * One candidate transcript inside a speech result, stored as plain text.
 */
namespace libsarvmono
{
    public class SpeechAlternativeIBM
    {
        public string transcript { get; set; }
    }
}
