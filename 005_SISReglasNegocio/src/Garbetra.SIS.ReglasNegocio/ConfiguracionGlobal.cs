/*
 * Holds plain settings with no logic: a current year, two file-path strings and an optional
 * document-type Guid.
 */
using System;

namespace Garbetra.SIS.ReglasNegocio
{
    public class ConfiguracionGlobal
    {
        public int AnoActual { get; set; }
        public string RutaArchivosActual { get; set; }
        public string RutaArchivosAnterior { get; set; }
        public Nullable<System.Guid> idTipoDocumentoBitacora { get; set; }
    }
}
