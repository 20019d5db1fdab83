namespace libsarvmono
{
    /// <summary>Step codes written to the status tables.</summary>
    public class cEstado
    {
        public const int PASO_6120 = 6120;
        public const int PASO_6120_1 = 6121;
        public const int PASO_6120_2 = 6122;
        public const int PASO_6130 = 6130;
        public const int MARCAS_RADIO = 5130;
    }
}
