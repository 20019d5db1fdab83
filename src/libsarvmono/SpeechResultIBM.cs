/*
 * One speech result, carrying the list of candidate transcripts it offers.
 */
using System.Collections.Generic;

namespace libsarvmono
{
    public class SpeechResultIBM
    {
        public List<SpeechAlternativeIBM> alternatives { get; set; }
    }
}
