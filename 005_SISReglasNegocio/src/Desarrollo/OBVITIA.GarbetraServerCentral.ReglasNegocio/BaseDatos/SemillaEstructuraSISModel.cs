namespace Garbetra.SIS.ReglasNegocio.Model
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// Each instance is one SQL script for a named object at a given version, returned in
    /// OrdenEjecucion order by Consultar.
    /// </summary>
    public class SemillaEstructuraSISModel
    {
        #region Metodos Get/Set Propiedades

        [System.ComponentModel.DisplayName("Nombre Objeto")]
        public string NombreObjeto { get; set; }

        [System.ComponentModel.DisplayName("Tipo Objeto")]
        public string TipoObjeto { get; set; }

        /// <summary>
        /// Version is per object, so two objects may share the same number.
        /// </summary>
        [System.ComponentModel.DisplayName("Version Objeto")]
        public int Version { get; set; }

        [System.ComponentModel.DisplayName("Orden Ejecucion")]
        public int OrdenEjecucion { get; set; }


        [System.ComponentModel.DisplayName("Fecha Actualizacion")]
        public DateTime FechaActualizacion { get; set; }

        [System.ComponentModel.DisplayName("Comentario")]
        public string Comentario { get; set; }

        [System.ComponentModel.DisplayName("Script SQL")]
        public string ScritpSQL { get; set; }

        #endregion
        #region Propiedades
        /// <summary>
        /// 12/4/2017
        /// Codigo de mensaje en la estructura de Garbetra.SIS (tabla TipoMensajeValidacion) que se muestra en caso que falle una regla, cuando el sistema se actualiza
        /// </summary>
        public int CodigoMensajeValidacion { get; set; }

        /// <summary>
        /// 12/4/2017
        /// Indica si la ofimatica EnterpriseSIS.exe muestra al usuario el error del sistema ocurrido de SQLLite cuando se actualiza la esctructura a la version mas reciente
        /// </summary>
        public bool ActivaMensajeCliente { get; set; }
        #endregion
        #region Metodos

        /// <summary>
        /// 12/4/2017
        /// Metodo que Consulta la estructura semilla o vigente para SQLLite del sistema
        /// </summary>
        public static List<SemillaEstructuraSISModel> Consultar()
        {
            List<SemillaEstructuraSISModel> datos = null;
            try
            {
                GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();
                // Ordered by OrdenEjecucion so the caller can apply the scripts in that sequence.
                // An empty table returns an empty list, not null.
                datos = (from semilla in entidadDatos.SemillaEstructuraSIS
                         orderby semilla.OrdenEjecucion
                         select new SemillaEstructuraSISModel
                         {
                             NombreObjeto = semilla.NombreObjeto,
                             TipoObjeto = semilla.Tipo,
                             Version = semilla.Version,
                             ScritpSQL = semilla.ScriptSQL,
                             FechaActualizacion= semilla.FechaActualizacion,
                             OrdenEjecucion = semilla.OrdenEjecucion,
                             Comentario=semilla.Comentario,
                             CodigoMensajeValidacion = semilla.CodigoMensaje,
                             ActivaMensajeCliente = semilla.MuestraMensajeCliente

                         }).ToList();
            }
            catch (Exception ex)
            {
                // Unlike the server model, this logs through EscribirArchivoSeguimiento to its own
                // file, and only the message is rethrown.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de ConsultarSemillaEstructuraSIS " + ex.ToString(), @"C:\Ofimatica\GarbetraEnterprise\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return datos;
        }

        #endregion
    }
}
