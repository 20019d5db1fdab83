namespace libsarvmono
{
    /// <summary>One block that comskip reports, in seconds.</summary>
    public class clsSkipIntervalo
    {
        public double Inicio { get; set; }
        public double Duracion { get; set; }
    }
}
