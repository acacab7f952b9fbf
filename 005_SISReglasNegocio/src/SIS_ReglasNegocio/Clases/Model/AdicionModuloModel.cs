/*
 * Moves AdicionModulo rows between the database and a bindable model. Consultar and Actualizar go
 * through a fresh GarbetraSISDBEntities context: Consultar reads one row, and Actualizar applies a
 * user-edited BindingList and commits it with a single SaveChanges. Both log failures through
 * Utilidades and rethrow. The two ConsultarX methods skip the context and return DataTables from
 * AccesoSQL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// Eliminar has no column behind it. It only marks a row of the edited list for removal when
    /// Actualizar runs, and every other property copies the AdicionModulo field of the same name.
    /// </summary>
    public class AdicionModuloModel
    {
        #region Properties

        /// <summary>
        /// NO Propiedad General <c>Eliminar</c>
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }
        /// <summary>
        /// General IdAdicionModulo
        /// </summary>
        [DisplayName("IdAdicionModulo")]
        public System.Guid IdAdicionModulo { get; set; }
        /// <summary>
        /// General IdModuloLicencia
        /// </summary>
        [DisplayName("IdModuloLicencia")]
        public System.Guid IdModuloLicencia { get; set; }
        /// <summary>
        /// General Descripcion
        /// </summary>
        [DisplayName("Descripcion")]
        public string Descripcion { get; set; }
        /// <summary>
        /// General Cantidad
        /// </summary>
        [DisplayName("Cantidad")]
        public int Cantidad { get; set; }
        /// <summary>
        /// General PorcentajeDescuento
        /// </summary>
        [DisplayName("PorcentajeDescuento")]
        public decimal PorcentajeDescuento { get; set; }
        /// <summary>
        /// General Valor
        /// </summary>
        [DisplayName("Valor")]
        public decimal Valor { get; set; }
        /// <summary>
        /// General Aprobado
        /// </summary>
        [DisplayName("Aprobado")]
        public Boolean Aprobado { get; set; }
        /// <summary>
        /// General IdUsuario
        /// </summary>
        [DisplayName("IdUsuario")]
        public System.Guid IdUsuario { get; set; }
        /// <summary>
        /// General FechaRegistro
        /// </summary>
        [DisplayName("FechaRegistro")]
        public System.DateTime FechaRegistro { get; set; }
        #endregion

        #region Acciones
        /// <summary>
        /// Returns the first addition stored for the given module license, or null when there is
        /// none. When there are several, which one comes first is not fixed, because the query has
        /// no ordering.
        /// </summary>
        public static AdicionModuloModel Consultar(Guid IdModuloLicencia)
        {
            AdicionModuloModel registroAdicionModulo = null;
            try
            {
                GarbetraSISDBEntities e = new GarbetraSISDBEntities();
                // Projecting to this model inside the query reads just these columns and leaves no
                // tracked entity behind. Each loaded row gets Eliminar false.
                registroAdicionModulo = e.AdicionModuloes.Where(c => c.IdModuloLicencia == IdModuloLicencia).Select(
                            registro => new AdicionModuloModel
                            {
                                Eliminar = false,
                                IdAdicionModulo = registro.IdAdicionModulo,
                                IdModuloLicencia = registro.IdModuloLicencia,
                                Descripcion = registro.Descripcion,
                                Cantidad = registro.Cantidad,
                                PorcentajeDescuento = registro.PorcentajeDescuento,
                                Valor = registro.Valor,
                                Aprobado = registro.Aprobado,
                                IdUsuario = registro.IdUsuario,
                                FechaRegistro = registro.FechaRegistro
                            }
                        ).FirstOrDefault();
            }
            catch (Exception e)
            {
                // Logs the full exception text, stack included. EscribirArchivoSeguimiento ignores
                // the folder passed here and writes under SeguimientoGarbetraSIS beside the
                // running application.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de AdicionModuloModel " + e.ToString(), @"C:\Ofimatica\GarbetraEnterprise\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                // The new exception keeps only the message, so callers lose the original type and
                // stack, which survive only in the log.
                throw new Exception(e.Message);
            }
            return registroAdicionModulo;
        }

        /// <summary>
        /// Each row is matched by IdAdicionModulo: stored and marked Eliminar is removed, stored
        /// and unmarked is overwritten, unstored and unmarked is inserted, and unstored and marked
        /// is skipped. Example: a list of rows A (stored, marked), B (stored) and C (new) yields
        /// one delete, one update and one insert.
        /// </summary>
        public static void Actualizar(BindingList<AdicionModuloModel> datosAdicion)
        {
            try
            {
                GarbetraSISDBEntities e = new GarbetraSISDBEntities();
                foreach (AdicionModuloModel itemAdicion in datosAdicion)
                {
                    if (!String.IsNullOrEmpty(itemAdicion.IdAdicionModulo.ToString()))
                    {
                        AdicionModulo adicionModulo = e.AdicionModuloes.Where(c => c.IdAdicionModulo == itemAdicion.IdAdicionModulo).FirstOrDefault();

                        if (adicionModulo != null)
                        {
                            if (itemAdicion.Eliminar)
                            {
                                // Remove only marks the entity, and the delete is sent at
                                // SaveChanges.
                                e.AdicionModuloes.Remove(adicionModulo);
                            }
                            else
                            {
                                // Every field is copied, the key included, so the stored row ends
                                // up equal to the edited one.
                                adicionModulo.IdAdicionModulo = itemAdicion.IdAdicionModulo;
                                adicionModulo.IdModuloLicencia = itemAdicion.IdModuloLicencia;
                                adicionModulo.Descripcion = itemAdicion.Descripcion;
                                adicionModulo.Cantidad = itemAdicion.Cantidad;
                                adicionModulo.PorcentajeDescuento = itemAdicion.PorcentajeDescuento;
                                adicionModulo.Valor = itemAdicion.Valor;
                                adicionModulo.Aprobado = itemAdicion.Aprobado;
                                adicionModulo.IdUsuario = itemAdicion.IdUsuario;
                                adicionModulo.FechaRegistro = itemAdicion.FechaRegistro;
                            }
                        }
                        else
                        {
                            // A row marked for removal that was never stored needs nothing.
                            if (!itemAdicion.Eliminar)
                            {
                                AdicionModulo adModulo = new AdicionModulo();
                                
                                // The key is taken from the caller's row, not generated here.
                                adModulo.IdAdicionModulo = itemAdicion.IdAdicionModulo;
                                adModulo.IdModuloLicencia = itemAdicion.IdModuloLicencia;
                                adModulo.Descripcion = itemAdicion.Descripcion;
                                adModulo.Cantidad = itemAdicion.Cantidad;
                                adModulo.PorcentajeDescuento = itemAdicion.PorcentajeDescuento;
                                adModulo.Valor = itemAdicion.Valor;
                                adModulo.Aprobado = itemAdicion.Aprobado;
                                adModulo.IdUsuario = itemAdicion.IdUsuario;
                                adModulo.FechaRegistro = itemAdicion.FechaRegistro;

                                e.AdicionModuloes.Add(adModulo);
                            }
                        }

                    }

                }
                // All deletes, updates and inserts are committed together. If SaveChanges throws,
                // none of them is stored, and the catch below logs and rethrows.
                e.SaveChanges();
            }
            catch (Exception e)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de AdicionModuloModel " + e.ToString(), @"C:\Ofimatica\GarbetraEnterprise\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Despite the parameter name, the value is compared with IdModuloLicencia, so pass a
        /// ModuloLicencia key. Errors from AccesoSQL are not caught or logged here.
        /// </summary>
        public static System.Data.DataTable ConsultarXModulo(Guid IdModulo)
        {
            string query = "select * from AdicionModulo where IdModuloLicencia = @IdModulo";
            Dictionary<string, object> parametros = new Dictionary<string, object>();
            parametros.Add("@IdModulo", IdModulo);
            DataTable consulta = AccesoSQL.EjecutarQuery(query, parametros);
            return consulta;
        }

        /// <summary>
        /// Returns all columns of every addition whose module license belongs to the given license,
        /// reaching it through ModuloLicencia.idLicencia, so module licenses with a null idLicencia
        /// never match. Example: a license with two module licenses holding two and one additions
        /// yields three rows.
        /// </summary>
        public static System.Data.DataTable ConsultarXLicencina(Guid IdLicencia)
        {
            string query =
                @"select AdicionModulo.* from AdicionModulo 
                                                     inner join ModuloLicencia on ModuloLicencia.idModuloLicencia = AdicionModulo.IdModuloLicencia 
                                                 where ModuloLicencia.idLicencia = @IdLicencia
                                                 ";
            Dictionary<string, object> parametros = new Dictionary<string, object>();
            parametros.Add("@IdLicencia", IdLicencia);
            DataTable consulta = AccesoSQL.EjecutarQuery(query, parametros);

            return consulta;
        }
        #endregion
    }
}
