using libsarvmono;
using System;
using System.Collections.Generic;
using System.IO;

namespace caldatec
{
    /// <summary>
    /// Deletes the fingerprint folders of every recording that started on the given date.
    /// </summary>
    public class paso_6130
    {
        
        DateTime Fecha;
        public Int32 Borrados;

        public paso_6130(DateTime _Fecha)
        {
            
            Fecha = _Fecha;
            Borrados = 0;
        }

        public void Start()
        {
            Console.WriteLine("Iniciando el proceso 6130 para {0} ", Fecha.Date);
            Console.WriteLine("Buscaremos archivos en {0}", clsVariables.strDirHuellasProgramacion);

            // Age is measured from Fecha, including its time part, to now. Fewer than 16 days,
            // even fractionally, deletes nothing.
            if ((DateTime.Now - Fecha).TotalDays < 16)
            {
                Console.WriteLine("No voy a borrar directorios de menos de 16 dias");
                return;
            }

            //buscamos los registros para la fecha
            List<string> lstDirs = new List<string>();

            //Vamos a buscar los registros para el dia que nos piden.
            //en el directorio que está el log de las huellas de programación
            foreach (var Dir in Directory.GetDirectories(clsVariables.strDirHuellasProgramacion))
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(Dir);
                    UInt64 IDRegistro = Convert.ToUInt64(di.Name);
                    // Folders are matched to the date by the recording's start time. Unparseable
                    // or unknown folders are skipped and never deleted.
                    clsGrabacion objGrab = clsGrabacion.GetFromIDRegistro(IDRegistro);
                    //Lo añadimos a la lista si coincide el dia con el que viene en fecha 
                    if (objGrab.HoraInicio.Date == Fecha.Date)
                    {
                        lstDirs.Add(Dir);
                        clsLogRadio.WriteStatus(cEstado.PASO_6130, IDRegistro, 0, 0, string.Empty);
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("El directorio {0} no es valido para procesar", Dir);
                    continue;
                }
                
            }

            // Deletion happens only after the scan, so the directory list is not changed while it
            // is enumerated. Recursive delete removes every file inside, and a failure stops the
            // remaining deletions.
            foreach(var d in lstDirs)
            {
                Console.WriteLine("Borrando {0}", d);
                Directory.Delete(d,true);
                Borrados++;
            }

        }
    }
}
