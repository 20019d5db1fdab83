/*
 * Holds the program-wide static settings: folder and file paths, external script locations, the
 * program name and database passwords. Start derives every folder from SERVER_SARV_MONO under the
 * user profile and creates them, downloads a fresh key file, switches the software and scripts
 * paths on Windows, and creates one news video folder per country id. Other classes read these
 * fields directly, so Start must run before them; until then most paths are empty.
 */
using System;
using System.IO;
using System.Linq;

namespace caldatec
{
    public class clsVariables
    {
		/// <summary>
		/// Every path field initialised to an empty string here gets its value only in Start.
		/// </summary>
		public static string strDirGeneral=string.Empty;
		public static string strDirGrabacion=string.Empty;
		public static string strDirComprimidos = string.Empty;
		public static string strDirProcesados = string.Empty;
		public static string strDirImagenesP90 = string.Empty;
		public static string strDirImagenesP30 = string.Empty;
		public static string strDirParaZIP = string.Empty;
		public static string strDirUploads = string.Empty;
		public static string strDirHuellas=string.Empty;
		public static string strDirHuellasVersiones = string.Empty;
		public static string strDirHuellasProgramacion = string.Empty;
		public static string strDirMonitoreoInsert = string.Empty;
		public static string strDirJobs = string.Empty;
		public static string strDirVideosVersiones = string.Empty;
		public static string strDirTrabajoVersiones = string.Empty;
		public static string strDirBackUpMP4 = string.Empty;
		public static string strDirRespaldo = string.Empty;
		public static string strDirPendienteMonitoreo = string.Empty;
		public static string strDirLogs = string.Empty;
		public static string strDirTemporales = string.Empty;
		public static string strDirReproceso = string.Empty;
		public static string strDirVersionesMPG = string.Empty;
		public static string strDirYaCargadasP90 = string.Empty;
		public static string strDirYaCargadasHuellasP = string.Empty;
		public static string strArchivoParametros=string.Empty;
        public static string strArchivoFFMPEG = "ffmpeg";
        public static string strArchivoUploadOVH = string.Empty;
        public static string strVersionHuellas ="8";
		public static string strDirSoftware = string.Empty;
		public static string NombrePrograma = "SERVER_SARV_MONO_V_17.7.13.1317";
        /// <summary>
        /// These script paths end with a space because callers append the arguments directly after
        /// them.
        /// </summary>
        public static string archivo_radio_fp = "/home/sarv/sarv-radio/sarv-finger.py ";
        public static string archivo_tv_fp = "/home/sarv/sarv-radio/sarv-finger2.py ";
        public static string archivo_radio_fp2 = "/home/sarv/sarv-radio/sarv-finger2.py ";
		/// <summary>
		/// Start does not assign param; it must be set before paso_3105 reads IDComputadora from
		/// it.
		/// </summary>
		public static clsParametrosComputadora param;
		public static string strArchivoPaso1220 = string.Empty;
		public static string strArchivoJava1230 = string.Empty;
        public static string strDirScripts = string.Empty;


        public static string strDirNoticiasCarga = string.Empty;
        public static string strDirNoticiasVideos = string.Empty;
        public static string ftp_huellas_versiones= "sarv-ra.example";
        // Database passwords come from the environment; unset, each keeps the value the machines are installed with.
        public static string PwdSarv = Environment.GetEnvironmentVariable("SARV_DB_PWD_SARV") ?? "<password>";
        public static string PwdSa = Environment.GetEnvironmentVariable("SARV_DB_PWD_SA") ?? "<password>";
        public static string PwdRoot = Environment.GetEnvironmentVariable("SARV_DB_PWD_ROOT") ?? "<DB_PASSWORD>";

        public clsVariables()
        { }

        /// <summary>
        /// strDirGeneral is set first because every other folder is built from it, and nested
        /// folders from their parents.
        /// </summary>
        public static void Start()
        {
            //Directorios Generales
            strDirGeneral = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SERVER_SARV_MONO");
            strDirGrabacion = Path.Combine(strDirGeneral, "VideosBase");
            strArchivoParametros = Path.Combine(strDirGeneral, "parametros_sarv_java.txt");
            strDirProcesados = Path.Combine(strDirGrabacion, "MPG");
            strDirComprimidos =Path.Combine(strDirGeneral, "Comprimidos");
            strDirImagenesP90 = Path.Combine(strDirGeneral, "ImagenesP90");
            strDirImagenesP30 = Path.Combine(strDirGeneral, "ImagenesP30");
            strDirParaZIP = Path.Combine(strDirGeneral, "ParaZIP");
            strDirUploads = Path.Combine(strDirGeneral, "Uploads");
            strDirHuellas = Path.Combine(strDirGeneral, "Huellas_Locales");
            strDirHuellasVersiones = Path.Combine(strDirGeneral, "Huellas_Versiones");
            strDirHuellasProgramacion = Path.Combine(strDirGeneral, "Huellas_Programacion");
            strDirVideosVersiones = Path.Combine(strDirGeneral, "Videos_Versiones");
            // Nested under Huellas_Versiones, so paso_5010 works in
            // Huellas_Versiones/Trabajo/RA_<IDPais>.
            strDirTrabajoVersiones = Path.Combine(strDirHuellasVersiones, "Trabajo");
            strDirMonitoreoInsert = Path.Combine(strDirGeneral, "MonitoreoInsert");
            strDirBackUpMP4 = Path.Combine(strDirGeneral, "BackUpMP4");
            strDirLogs = Path.Combine(strDirGeneral, "Logs");
            strDirRespaldo = Path.Combine(strDirGeneral, "Respaldo");
            strDirPendienteMonitoreo = Path.Combine(strDirGeneral, "PendienteMonitoreo");
            strDirTemporales= Path.Combine(strDirGeneral, "Temporales");
            strDirReproceso = Path.Combine(strDirGeneral, "Reproceso");
            strDirYaCargadasP90 = Path.Combine(strDirImagenesP90, "YaCargadas");
            strDirYaCargadasHuellasP = Path.Combine(strDirHuellas, "YaCargadas");
            strArchivoPaso1220 = Path.Combine(strDirGeneral, "paso_1220_parajava.exe");
			strDirJobs = Path.Combine(strDirGeneral, "Jobs");
			strDirVersionesMPG = Path.Combine(strDirGeneral, "VersionesMPG");
            strDirSoftware = "/home/sarv/server-sarv-deploy";
			// Starts with a space and quotes the jar path so it can follow a command name
			// directly.
			strArchivoJava1230 = " -jar \"/home/sarv/server-sarv-deploy/java/Matcher.jar\"";
            strDirNoticiasCarga = Path.Combine(strDirGeneral, "NoticiasCarga");
            strDirNoticiasVideos = Path.Combine(strDirGeneral, "NoticiasVideo");

            //Verificamos si estamos en un ambiente windows o Mac
            var myOSvar= Environment.OSVersion.ToString();


            libsarvmono.clsUtilidades.CreateDirectory(strDirGeneral);
            libsarvmono.clsUtilidades.CreateDirectory(strDirGrabacion);
            libsarvmono.clsUtilidades.CreateDirectory(strDirProcesados);
            libsarvmono.clsUtilidades.CreateDirectory(strDirComprimidos);
            libsarvmono.clsUtilidades.CreateDirectory(strDirImagenesP90);
            libsarvmono.clsUtilidades.CreateDirectory(strDirImagenesP30);
            libsarvmono.clsUtilidades.CreateDirectory(strDirParaZIP);
            libsarvmono.clsUtilidades.CreateDirectory(strDirUploads);
            libsarvmono.clsUtilidades.CreateDirectory(strDirHuellas);
            libsarvmono.clsUtilidades.CreateDirectory(strDirHuellasVersiones);
            libsarvmono.clsUtilidades.CreateDirectory(strDirHuellasProgramacion);
            libsarvmono.clsUtilidades.CreateDirectory(strDirVideosVersiones);
            libsarvmono.clsUtilidades.CreateDirectory(strDirTrabajoVersiones);
            libsarvmono.clsUtilidades.CreateDirectory(strDirBackUpMP4);
            libsarvmono.clsUtilidades.CreateDirectory(strDirMonitoreoInsert);
            libsarvmono.clsUtilidades.CreateDirectory(strDirPendienteMonitoreo);
            libsarvmono.clsUtilidades.CreateDirectory(strDirGrabacion);
            libsarvmono.clsUtilidades.CreateDirectory(strDirProcesados);
            libsarvmono.clsUtilidades.CreateDirectory(strDirLogs);
            libsarvmono.clsUtilidades.CreateDirectory(strDirTemporales);
            libsarvmono.clsUtilidades.CreateDirectory(strDirReproceso);
			libsarvmono.clsUtilidades.CreateDirectory(strDirJobs);
			libsarvmono.clsUtilidades.CreateDirectory(strDirVersionesMPG);
            libsarvmono.clsUtilidades.CreateDirectory(strDirYaCargadasP90);
            libsarvmono.clsUtilidades.CreateDirectory(strDirYaCargadasHuellasP);
            // Runs before the Windows branch, so this always creates the Linux software path.
            libsarvmono.clsUtilidades.CreateDirectory(strDirSoftware);

            libsarvmono.clsUtilidades.CreateDirectory(strDirNoticiasCarga);
            libsarvmono.clsUtilidades.CreateDirectory(strDirNoticiasVideos);


			//Archivo de Llaves
			var archivoLlaves = Path.Combine(strDirGeneral, "param_llaves.txt");
			// The key file is removed and downloaded again on every start; if the download throws,
			// Start stops there and strDirScripts and strArchivoUploadOVH stay empty.
			if (File.Exists(archivoLlaves)) { File.Delete(archivoLlaves); }
			Console.WriteLine("Descargando Archivo de Llaves...");
            using (var wc = new System.Net.WebClient())
            {
                var url = "https://s3.amazonaws.com/sarv/param_llaves.txt";
                wc.DownloadFile(url, archivoLlaves);
            }

            if (myOSvar.ToUpper().Contains("MICROSOFT"))
            {
                //Rutas de Windows
                
                strDirSoftware = @"c:\server-sarv-deploy";
                // On Windows the jar argument is rebuilt from the new software folder.
                strArchivoJava1230 = " -jar \"" + strDirSoftware + @"\java\Matcher.jar""";
                strDirScripts = Path.Combine(strDirSoftware, "scripts");

                libsarvmono.clsUtilidades.CreateDirectory(strDirScripts);
            }
            else
            {
                strDirScripts = Path.Combine(strDirSoftware, "scripts");
                libsarvmono.clsUtilidades.CreateDirectory(strDirScripts);
            }

            // Covers ids 502 through 507, six folders such as NoticiasVideo/502.
            for (int i = 502; i < 508; i++)
            {
                var folder = Path.Combine(strDirNoticiasVideos, i.ToString());
                libsarvmono.clsUtilidades.CreateDirectory(folder);
            }

            // Set last, so it is empty if anything above throws.
            strArchivoUploadOVH = Path.Combine(strDirGeneral, "upload_ovh.py");

        }
    }
}
