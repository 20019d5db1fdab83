/*
 * Interactive channel setup for a recording machine. It reads the channels and analog capture
 * cards from the recorder's SQLite database, asks which channel and IDMedio each card records, and
 * after confirmation saves them as lista_medios_canales in the settings file. It then calls
 * paso_3102.EjecutarIngresoProgramacion, which rereads that file to schedule recordings, so the
 * save has to come first.
 */
using libsarvmono;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;

namespace caldatec
{
    public class paso_3101
    {

        public paso_3101()
        {
        }

        public void Start()
        {
            clsVariables.Start();
            clsLog.Start("3101");
            clsParametrosComputadora objparam = clsVariables.param;
            // Default database location. When it is absent the user types the folder and npvr.db3
            // is appended, with no check that the folder exists.
            var dbgrab = @"c:\users\Public\NPPRV\npvr.db3";

            if (!File.Exists(dbgrab))
            {
                Console.WriteLine("Coloque la direccion donde esta la base de datos npvr.SQL3 ( Generalmente en c:\\users\\Public\\NPPRV)");
                objparam.ArchivoDBGrabacion = Console.ReadLine();
                objparam.ArchivoDBGrabacion = objparam.ArchivoDBGrabacion + @"\npvr.db3";
            }
            else
            {
                objparam.ArchivoDBGrabacion = dbgrab;
            }
            List<Tuple<int, int, int, string>> canaleissel = new List<Tuple<int, int, int, string>>();
            string comando = "Select * From CHANNEL";
            DataTable dtcanales = new DataTable();
            // A failure to open or query the database ends setup without saving. SQLiteDataAdapter
            // opens and closes the connection itself.
            using (System.Data.SQLite.SQLiteConnection SqliteConn = new System.Data.SQLite.SQLiteConnection("Data Source=" + objparam.ArchivoDBGrabacion + ";"))
            {
                try
                {
                    var da = new System.Data.SQLite.SQLiteDataAdapter(comando, SqliteConn);
                    da.Fill(dtcanales);

                }
                catch (Exception)
                {
                    Console.WriteLine("La direccion de la base de datos no existe, revise de nuevo");
                    return;
                }
            }

            DataTable dtcardsgrab = new DataTable();
            List<Tuple<int, string>> loscanalesagrabar = new List<Tuple<int, string>>();
            // Only capture sources whose name contains "Analog Capture" count as cards. Each card
            // becomes a pair of its first column, later stored as the capture source OID, and its
            // second column, the name.
            comando = "Select * From CAPTURE_SOURCE Where name like '%Analog Capture%'";

            using (System.Data.SQLite.SQLiteConnection SqliteConn = new System.Data.SQLite.SQLiteConnection("Data Source=" + objparam.ArchivoDBGrabacion + ";"))
            {
                try
                {
                    var da = new System.Data.SQLite.SQLiteDataAdapter(comando, SqliteConn);

                    da.Fill(dtcardsgrab);
                    foreach (DataRow dr in dtcardsgrab.Rows)
                    {
                        loscanalesagrabar.Add(Tuple.Create(Convert.ToInt32(dr[0]), dr[1].ToString()));
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("La direccion de la base de datos no existe, revise de nuevo");
                    return;

                }
            }

            foreach (var card in loscanalesagrabar)
            {
                Tuple<int, int, int, string> medioseleccionado = null;

                // Repeats for each card until a listed channel and a numeric IDMedio are given; a
                // non-numeric IDMedio asks again for the same card.
                while (medioseleccionado == null)
                {
                    Console.WriteLine("A continuacion se presenta la lista de canales disponibles, para que seleccione cual debe ser grabado en la tarjeta {0} ( No. {1})", card.Item2, card.Item1);
                    Thread.Sleep(1500);
                    foreach (DataRow dr in dtcanales.Rows)
                    {
                        Console.WriteLine("{0}\t\t{1}\t\t{2}", dr["OID"], dr["name"], dr["number"]);
                    }
                    Console.WriteLine();
                    Console.WriteLine();
                    Console.WriteLine("Que ID ( de esta lista ) corresponde al canal que desea grabar en {0}?", card.Item2);
                    Console.Write("?");
                    var iddcanal = Console.ReadLine();

                    DataRow drcanalseleccion = null;
                    // The match compares the first column as text with the raw answer, so " 5"
                    // does not match "5". If several rows match, the last one wins.
                    foreach (DataRow dr in dtcanales.Rows)
                    {
                        if (dr[0].ToString() == iddcanal)
                        {
                            drcanalseleccion = dr;
                        }
                    }

                    // An unknown channel ID restarts all of Start, discarding selections made for
                    // earlier cards, and this call then returns.
                    if (drcanalseleccion == null)
                    {
                        Console.WriteLine("Este IDCanal no corresponde a ninguno en la lista!!");
                        this.Start();
                        return;
                    }

                    int idcanal = 0;
                    if (int.TryParse(iddcanal, out idcanal))
                    {
                        Console.WriteLine("Coloque el IDMedio que este IDCanal de NextPVR ({0}) representa para Lanrabex", idcanal);

                        int idmedio = 0;
                        if (int.TryParse(Console.ReadLine(), out idmedio))
                        {
                            // Tuple order is IDMedio, channel OID, capture source OID, channel
                            // name, the order paso_3102 reads them in.
                            medioseleccionado = Tuple.Create(idmedio, idcanal, card.Item1, drcanalseleccion["name"].ToString());
                        }
                    }

                    if (medioseleccionado != null)
                    {
                        canaleissel.Add(medioseleccionado);
                    }
                    else
                    {
                        Console.WriteLine("La seleccion de la tarjeta no fue exitosa, intente de nuevo para la misma...");
                        Thread.Sleep(3500);
                    }
                }
            }

            #region Mostrar resultados de seleccion de canales a grabar

            Console.WriteLine("Los siguientes canales se programaran para grabacion en esta maquina");
            foreach (var medio in canaleissel)
            {
                Console.WriteLine("{0} --> {1}", medio.Item1, medio.Item2);
            }
            #endregion

            
            objparam.lista_medios_canales = canaleissel;
            
            var resconfans = string.Empty;

            Console.WriteLine("Esta configuracion es la correcta? (S/N)");

            // ToUpper makes "s" count as yes; any other answer reruns the whole selection.
            resconfans = Console.ReadLine().ToUpper();

            if (resconfans != "S")
            {
                this.Start();
            }
            else
            {
                objparam.lista_medios_canales = canaleissel;
                clsVariables.param = objparam;
                clsVariables.param.lista_medios_canales = canaleissel;
                // Writes to the same file Set uses, so the channel list survives later Get calls.
                string json = JsonConvert.SerializeObject(clsVariables.param);
                Console.WriteLine("JSON:");
                Console.WriteLine(json);
                File.WriteAllText(clsParametrosComputadora.ArchivoParamGenerales, json);
            }

            Console.WriteLine("Ahora debo realizar los ingresos!!!");
            // Reached after either branch; scheduling reads the settings file, not this object.
            paso_3102.EjecutarIngresoProgramacion();

            Console.WriteLine("Configuracion Terminada... bye");
            Thread.Sleep(2000);
        }
    }
}
