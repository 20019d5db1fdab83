/*
 * Holds an in-process matching path for one recorded program's fingerprints. ProcesarArchivo loads
 * the program file and asks the server which version IDs are still pending for that record. It
 * then runs one matcher per version in parallel against the local version fingerprint files,
 * gathering every match into one shared list. Start lists the program folder and stores the
 * country. get_ListaVersionesBuscarTotal and get_HuellasVersion are static helpers.
 */
using libsarvmono;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace caldatec
{
    public class paso_1230_completo
    {
        int IDPais;

        public paso_1230_completo()
        {
        }

        public void Start(int _IDPais)
        {
            var files = Directory.GetFiles(clsVariables.strDirHuellasProgramacion).ToList();
            IDPais = _IDPais;

            
        }
       
        
        

        private void ProcesarArchivo(string Archivo)
        {
            List<clsHashColor> lista_huellasP = clsHashColorOperations.GetListFromCSV(File.ReadAllText(Archivo));
            // A null list or one with fewer than 60000 hashes is rejected. The method waits 5
            // seconds before returning.
            if (lista_huellasP == null || lista_huellasP.Count < 60000)
            {
                Console.WriteLine("Este archivo no sirve {0}", Archivo);
                Thread.Sleep(5000);
                return;
            }
            FileInfo fi = new FileInfo(Archivo);

            // The record ID is the file name without "_all8.txt", so "4567_all8.txt" gives 4567.
            ulong IDRegistro = Convert.ToUInt64(fi.Name.Replace("_all8.txt", string.Empty));
            clsGrabacion gb = clsGrabacion.GetFromIDRegistro(IDRegistro);

            ImmutableList<clsHashColor>.Builder sb = ImmutableList.CreateBuilder<clsHashColor>();
            foreach (clsHashColor c in lista_huellasP)
            {
                sb.Add(c);
            }
            ImmutableList<clsHashColor> lista_huellasP_i = sb.ToImmutable();


            List<int> lista_a_buscar = get_ListaVersionesBuscarTotal(IDRegistro.ToString());
            List<clsMonitoreo> lista_analisis_insert = new List<clsMonitoreo>();
            // Each task builds its own matcher; adds to the shared List are taken under its lock.
            Parallel.ForEach(lista_a_buscar, p =>
            {
                // Each iteration creates its own matcher, so no matcher state is shared between
                // threads. Version fingerprints are read using gb.IDPais, the recording's country,
                // not the IDPais field.
                clsMatcherV15 m = new clsMatcherV15(IDRegistro, 80d, 80d, 75d);
                List<clsHashColor> lista_huellasV = get_HuellasVersion(gb.IDPais, p);
                m.SetHuellasVersion(p, lista_huellasV);
                m.SetHuellasProgramacion(lista_huellasP);
                // The Monitoreo property is read and its value discarded; only lstMonitoreo is
                // read afterwards.
                var _ = m.Monitoreo;
                if (m.lstMonitoreo.Count > 0)
                {
                    lock (lista_analisis_insert)
                    {
                        foreach (var item in m.lstMonitoreo)
                        {
                            lista_analisis_insert.Add(item);
                        }
                    }
                }

                return;
            });

        }

        public static List<int> get_ListaVersionesBuscarTotal(string IDRegistro)
        {
            string sUrl = "http://server.example/DatosParaMatcher/get_PendientesAProcesar?IDRegistro=" + IDRegistro;
            string responseFromServer = clsUtilidades.DownloadString(sUrl);

           

            // The response is split on commas, and TryParse drops anything that is not a number.
            // For example, "10,x,12" gives 10,12.
            var sVersiones = responseFromServer.Split(',');
            
            List<int> lista_versiones = new List<int>();
            
            foreach (string v in sVersiones)
            {
                try
                {
                    int result = 0;
                    if (int.TryParse(v, out result))
                    {
                        lista_versiones.Add(result);
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine("No puedo convertir " + v + " a entero " + ex.Message);
                    continue;
                }
            }
            Console.WriteLine("\tya tenemos la lista de versiones pendientes, son " + lista_versiones.Count + " . procedemos a procesar estas en la programacion");
            // An empty list is only reported here and still returned, so the parallel loop has no
            // work.
            if(lista_versiones.Count == 0)
            {
                Console.WriteLine("Como no hay versiones nuevas que buscar para este IDRegistro, no vamos a revisar el archivo de texto local");
            }
            
            return lista_versiones;
        }

        
        public static List<clsHashColor> get_HuellasVersion(int IDPais, int IDVersion)
        {
            List<clsHashColor> lstHuellas = new List<clsHashColor>();

            try
            {
            // This path uses the same "<country>/<IDVersion>_all8.txt" layout that paso_1225
            // downloads into. A missing file returns an empty list. An IOException is logged, and
            // any other exception returns silently with the list as it stood.
            string huella_file = Path.Combine(clsVariables.strDirHuellasVersiones, IDPais.ToString(), IDVersion + "_all8.txt");

            if (File.Exists(huella_file))
            {
                lstHuellas = clsHashColorOperations.GetListFromCSV(File.ReadAllText(huella_file));
            }

            }
            catch (IOException ex)
            {
                Console.WriteLine("No puedo leer las huellas de la version {0} por {1}", IDVersion, ex.Message);
            }
            catch (Exception ex)
            {
            }
            return lstHuellas;
        }



    }
}
