using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Tests.Sis
{
    // The SIS tests share the follow-up log that Utilidades.EscribirArchivoSeguimiento writes beside the
    // running program: they run one after another, and the log folder is removed after each test.
    [CollectionDefinition("Sis")]
    public class SisCollection
    {
    }

    public abstract class SeguimientoTest : IDisposable
    {
        // The folder and file that Utilidades.EscribirArchivoSeguimiento writes to.
        protected static readonly string Carpeta = Application.StartupPath + @"\SeguimientoGarbetraSIS\";
        protected static readonly string Archivo = Path.Combine(Carpeta, "LogRNSeguimientoGarbetraSIS.txt");

        protected SeguimientoTest()
        {
            Dispose();
        }

        protected static string LeerLog()
        {
            return File.Exists(Archivo) ? File.ReadAllText(Archivo) : "";
        }

        public void Dispose()
        {
            if (Directory.Exists(Carpeta))
                Directory.Delete(Carpeta, true);
        }
    }
}
