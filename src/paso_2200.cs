/*
 * Reprocesses recent program fingerprint files. Each file whose recording started within DiasAtras
 * days (15 when null) is run again through paso_1230's Java matcher. After that, paso_1235 loads
 * every result file into the database. Logging is started under the "2200" label.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace caldatec
{
    public class paso_2200
    {
        public paso_2200()
        {
        }

        

        public void Start(int? DiasAtras)
        {
            if(DiasAtras == null)
            {
                DiasAtras = 15;
            }

            clsLog.Start("2200");
            List<string> files = Directory.GetFiles(clsVariables.strDirHuellasProgramacion).ToList();

            foreach (string file in files)
            {
                ProcesarArchivo(file, DiasAtras.Value);
            }

            paso_1235 p1235 = new paso_1235();
            p1235.Start();

            
        }
        

        public void ProcesarArchivo(string Archivo, int DiasAtras)
        {
            FileInfo fi = new FileInfo(Archivo);
            string sIDRegistro = fi.Name.Replace("_all8.txt", string.Empty);
            clsGrabacion gb = clsGrabacion.GetFromIDRegistro(Convert.ToUInt64( sIDRegistro));
            // Only calendar dates are compared, with times dropped. For example, with DiasAtras
            // 15, a recording 15 days old gives 15, which is not greater, so it is reprocessed.
            // One 16 days old is skipped.
            TimeSpan ts = DateTime.Now.Date - gb.HoraInicio.Date;
            Console.Write("Revisando si reprocesar el archivo {0}...", fi.Name);
            if (ts.TotalDays > DiasAtras)
            {
                Console.WriteLine("NO");
                return;
            }
            Console.WriteLine("SI");
            // Unlike paso_1230.Start, this call neither copies nor moves the file, so it stays in
            // the folder for later runs.
            paso_1230.ProcesarArchivo(Archivo);
        }
    }
}
