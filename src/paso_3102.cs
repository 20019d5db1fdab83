/*
 * Creates one-hour recordings in the recorder's SQLite SCHEDULED_RECORDING table for each
 * configured channel, from today through about a week ahead. Start wraps this work with status
 * updates, while paso_3101 calls EjecutarIngresoProgramacion directly; either way the settings
 * file is reloaded first. Slots already present for the same channel and start time are skipped,
 * so reruns add only the missing ones.
 */
using libsarvmono;
using System;
using System.Data;
using System.Threading;

namespace caldatec
{
    public class paso_3102
    {
        public paso_3102()
        {
        }

        public void Start()
        {
            clsVariables.Start();
            clsLog.Start("3102");
            clsUtilidades.UpdateStatusComputadoraMono("Iniciando Paso 3102", clsVariables.param.IDComputadora, clsVariables.NombrePrograma);
   
            Console.WriteLine("Vamos a programar grabaciones para futuro...");
            EjecutarIngresoProgramacion();
            Console.WriteLine("Configuracion Terminada... bye");
            Thread.Sleep(5000);
            clsUtilidades.UpdateStatusComputadoraMono("Finalizando Paso 3102", clsVariables.param.IDComputadora, clsVariables.NombrePrograma);
   
        }
        public static void EjecutarIngresoProgramacion()
        {

            clsVariables.Start();
            // Settings come from the file, not from clsVariables.param, so a caller must save
            // before calling. With no file, Get runs the wizard.
            clsParametrosComputadora objparam = clsParametrosComputadora.Get();
            clsVariables.param = objparam;

            DateTime dt_actual = DateTime.Now.Date;
            // Starts at today's midnight. If the current time is 10:00, the last day processed is
            // seven days later, giving eight days.
            while (dt_actual < DateTime.Now.AddDays(7))
            {
                var start = dt_actual.AddHours(6);
                // Slot start is 6 h plus i hours plus five minutes, with i from 5 to 23. That
                // gives 11:05 through 05:05 of the next day, 19 slots per day, each ending one
                // hour later.
                for (int i = 5; i < 24; i++)
                {
                    var fecha_grabar = start.AddHours(i).AddMinutes(5);

                    // Slots earlier than the current UTC time minus four hours are skipped.
                    if (DateTime.Now.ToUniversalTime().AddHours(-4) > fecha_grabar)
                    {
                        //No ingresar fechas del pasado...
                        continue;
                    }

                    foreach (var medio in objparam.lista_medios_canales)
                    {
                        DataTable dtrev_ingreso = new DataTable();
                        // The duplicate check relies on start_time being stored as text in the
                        // "yyyy-MM-dd HH:mm:ss" format, the same format the insert writes.
                        string comando = "Select * From SCHEDULED_RECORDING Where channel_oid=@channel_oid and start_time=@start_time";

                        using (System.Data.SQLite.SQLiteConnection SqliteConn = new System.Data.SQLite.SQLiteConnection("Data Source=" + objparam.ArchivoDBGrabacion + ";"))
                        {
                            try
                            {
                                var da = new System.Data.SQLite.SQLiteDataAdapter(comando, SqliteConn);
                                da.SelectCommand.Parameters.AddWithValue("@channel_oid", medio.Item2);
                                da.SelectCommand.Parameters.AddWithValue("@start_time", fecha_grabar.ToString("yyyy-MM-dd HH:mm:ss"));

                                da.Fill(dtrev_ingreso);

                                if (dtrev_ingreso.Rows.Count == 0)
                                {
                                    Console.Write("\rCreando grabacion para {0}-->{1}..... SI", medio.Item1, fecha_grabar);
                                    comando = "Insert into SCHEDULED_RECORDING (channel_oid,capture_source_oid,start_time,end_time,status,name,recurrence_oid,channel_name,filename,event_details,failure_reason,pre_padding, post_padding,quality) " +
                                              " Values (@channel_oid,@capture_source_oid,@start_time,@end_time,@status,@name,@recurrence_oid,@channel_name,'','','',0,0,0)";

                                    // Unlike the adapter, this command needs the connection opened
                                    // explicitly. The remaining columns get empty text or zero.
                                    System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(comando, SqliteConn);
                                    cmd.Parameters.AddWithValue("@channel_oid", medio.Item2);
                                    cmd.Parameters.AddWithValue("@capture_source_oid", medio.Item3);
                                    cmd.Parameters.AddWithValue("@start_time", fecha_grabar.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cmd.Parameters.AddWithValue("@end_time", fecha_grabar.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"));
                                    cmd.Parameters.AddWithValue("@status", 0);
                                    // The recording name is "NEXT_" plus the IDMedio, for example
                                    // NEXT_15.
                                    cmd.Parameters.AddWithValue("@name", "NEXT_" + medio.Item1);
                                    cmd.Parameters.AddWithValue("@recurrence_oid", 0);
                                    cmd.Parameters.AddWithValue("@channel_name", medio.Item4);
                                    SqliteConn.Open();
                                    cmd.ExecuteNonQuery();
                                    SqliteConn.Close();
                                }
                                else
                                {
                                    Console.Write("\rCreando grabacion para {0}-->{1}..... NO ES NECESARIO, YA EXISTE", medio.Item1, fecha_grabar);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Errors are printed per slot, and the loops continue with the
                                // next channel and hour.
                                Console.WriteLine("La direccion de la base de datos no existe, revise de nuevo {0}", ex.Message);

                            }
                        }



                    }
                }
                dt_actual = dt_actual.AddDays(1);
            }

        }
    }
}
