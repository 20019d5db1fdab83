/*
 * Deletes files by the age of their recording. For each folder it derives the record from the file
 * name and looks up its start time. A file is deleted when the days since that start exceed the
 * folder's limit: DiasMPG for processed recordings, DiasMP4 for MP4 backups, 240 for the two
 * fingerprint folders and 120 for P90 images. No exception is caught, so a name that fails to
 * parse ends the run at that file.
 */
using libsarvmono;
using System;
using System.IO;

namespace caldatec
{
    public class paso_1290
    {
        int IDPais;

        public paso_1290()
        {
        }

        public void Start(int _IDPais, int DiasMPG, int DiasMP4)
        {
            IDPais = _IDPais;
            var mpg_files = Directory.GetFiles(clsVariables.strDirProcesados);
            
            foreach ( var file in mpg_files )
            {
                FileInfo fi = new FileInfo(file);
                clsGrabacion gb = clsGrabacion.GetFromFileName(fi.Name , IDPais);
                // TotalDays keeps the fraction of a day. For example, with DiasMPG 30, a recording
                // 30.5 days old is deleted, while one exactly 30 days old is kept.
                if((DateTime.Now - gb.HoraInicio).TotalDays > DiasMPG)
                {
                    File.Delete(file);
                }
            }

            // GetFiles reads only the top level of the backup folder, so the Final subfolder
            // written by paso_1250 is not scanned.
            var mp4_files = Directory.GetFiles(clsVariables.strDirBackUpMP4);

            foreach (var file in mp4_files)
            {
                FileInfo fi = new FileInfo(file);
                // The record ID is the name without ".mp4", so "987.mp4" gives 987.
                ulong IDRegistro = Convert.ToUInt64( fi.Name.Replace(".mp4", string.Empty));
                clsGrabacion gb = clsGrabacion.GetFromIDRegistro(IDRegistro);
                if ((DateTime.Now - gb.HoraInicio).TotalDays > DiasMP4)
                {
                    File.Delete(file);
                }
            }

            var hue_files = Directory.GetFiles(clsVariables.strDirHuellasProgramacion);
            foreach (var file in hue_files)
            {
                FileInfo fi = new FileInfo(file);
                // Removing "_all8.txt" and then ".txt" accepts both forms, so "55_all8.txt" and
                // "55.txt" both give 55.
                ulong IDRegistro = Convert.ToUInt64(fi.Name.Replace("_all8.txt", string.Empty).Replace(".txt", string.Empty));
                clsGrabacion gb = clsGrabacion.GetFromIDRegistro(IDRegistro);
                if ((DateTime.Now - gb.HoraInicio).TotalDays > 240 )
                {
                    File.Delete(file);
                }
            }

            var hue2_files = Directory.GetFiles(clsVariables.strDirYaCargadasHuellasP);
            foreach (var file in hue2_files)
            {
                FileInfo fi = new FileInfo(file);
                ulong IDRegistro = Convert.ToUInt64(fi.Name.Replace("_all8.txt", string.Empty).Replace(".txt", string.Empty));
                clsGrabacion gb = clsGrabacion.GetFromIDRegistro(IDRegistro);
                if ((DateTime.Now - gb.HoraInicio).TotalDays > 240)
                {
                    File.Delete(file);
                }
            }


            var p90_files = Directory.GetFiles(clsVariables.strDirYaCargadasP90);
            foreach (var file in p90_files)
            {
                FileInfo fi = new FileInfo(file);
                // As in the upload step, the record ID is the text before the first underscore.
                ulong IDRegistro = Convert.ToUInt64(fi.Name.Split('_')[0]);
                clsGrabacion gb = clsGrabacion.GetFromIDRegistro(IDRegistro);
                if ((DateTime.Now - gb.HoraInicio).TotalDays > 120)
                {
                    File.Delete(file);
                }
            }



        }


    }
}
