/*
 * Reads the parameter file, sets up local logging, then runs paso_5110 over the fingerprint
 * directory once for each entry in the country list.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace caldatec
{
    public class paso_5555
    {
        public paso_5555()
        { }
        public void Start()
        {
            string strDirHuellasProgramacion = clsVariables.strDirHuellasProgramacion;
            String ServerDB = "localhost";
            string strArchivoRadio = Path.Combine(clsVariables.strDirGeneral, "param_radio_programacion5550.txt");
            string shadowPaises = string.Empty;
            int DaysAgostStart = 1;
            int DaysAgoEnd = 0;

            if (File.Exists(strArchivoRadio))
            {
                List<String> l = File.ReadLines(strArchivoRadio).ToList();
                ServerDB = l[0];
                shadowPaises = l[1];
                DaysAgostStart = Convert.ToInt32(l[2]);
                DaysAgoEnd = Convert.ToInt32(l[3]);
            }

            string strConn = "server=" + ServerDB + ";uid=sarv;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
            clsLogRadio.strConnLocal = strConn;

            clsLogRadio.WriteLog(5550, "Iniciando");
            clsLogRadio.DeleteLog();

            // paso_5110 is not given the country, so each entry repeats the same call. Without the
            // file, the empty list still splits into one empty entry, so the call runs once.
            foreach (String strIDPais in shadowPaises.Split(new char[] { ',' }))
            {
                clsLogRadio.WriteLog(5550, "Pasamos al 5110");

                paso_5110 paso5110 = new paso_5110(strDirHuellasProgramacion, ServerDB);
                paso5110.Start();
            }
            clsLogRadio.WriteLog(5550, "Terminado");
        }
    }
}
