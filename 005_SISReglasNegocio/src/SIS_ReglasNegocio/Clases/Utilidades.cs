using System;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace Garbetra.SIS.ReglasNegocio
{
    public class Utilidades
    {

        public static void EscribirArchivoSeguimiento(string texto, string pathLOG = @"C:\Ofimatica\GarbetraEnterprise\LogGarbetraSIS", string nombreArchivo = "LogRNSeguimientoGarbetraSIS.txt") //recibe el texto por escribir en el archivo pasado por parametro.
        {
            // The file is written under the startup folder's SeguimientoGarbetraSIS directory.
            string nomArchivo = Application.StartupPath + @"\SeguimientoGarbetraSIS\";
            // Creates the folder if it is missing and has no effect when it already exists.
            Directory.CreateDirectory(nomArchivo);

            string archivoTexto = System.IO.Path.Combine(nomArchivo, nombreArchivo);
        
            // Crea un escritor de texto que añade información al archivo
            using (StreamWriter sw = new StreamWriter(archivoTexto, true))
            {
                // Local time in the current culture, so the stamp format varies by machine. Each
                // entry is two blank lines, then the timestamp line, then the text.
                string linea = System.DateTime.Now.ToString();
                // Añade texto al final del archivo             
                sw.WriteLine("\r\n\r\n" + linea + "\r\n" + texto);
            }
        }

        public static void EscribirArchivoSERVERSeguimiento(string texto, string pathLOG = @"C:\Ofimatica\GarbetraEnterprise\LogGarbetraSIS", string nombreArchivo = "LogSEVERSeguimientoGarbetraSIS.txt", bool activaLog = true) //recibe el texto por escribir en el archivo pasado por parametro.
        {
            // With activaLog false nothing is written.
            if (activaLog)
            {
                // Inside a web request the folder is resolved by MapPath relative to the request
                // and replaces pathLOG. Outside one, pathLOG is used as given.
                if (System.Web.HttpContext.Current != null)
                {
                    pathLOG = System.Web.HttpContext.Current.Request.MapPath("LogSEVERSeguimientoGarbetraSIS");

                }
                Directory.CreateDirectory(pathLOG);
                string archivoTexto = System.IO.Path.Combine(pathLOG, nombreArchivo);

                // Crea un escritor de texto que añade información al archivo
                using (StreamWriter sw = new StreamWriter(archivoTexto, true))
                {
                    string linea = System.DateTime.Now.ToString();
                    // Añade texto al final del archivo                
                    sw.WriteLine("\r\n\r\n" + linea + "\r\n" + texto);
                }
            }
        }

    }
}
