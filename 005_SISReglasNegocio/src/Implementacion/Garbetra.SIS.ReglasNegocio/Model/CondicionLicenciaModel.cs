/*
 * Reads and writes license condition records through an Entity Framework context named
 * GarbetraSISDBEntities and maps each row to and from CondicionLicenciaModel. Consultar looks up
 * one record by document number, and ConsultarXLicencia returns the most recently registered
 * record of a license. The two actualizar overloads take an edited BindingList and turn each item
 * into an insert, an update or a delete. They save everything with a single SaveChanges call.
 * ConsultarCondLicenciasXLicencia runs a parameterized SQL join through AccesoSQL to list all
 * conditions of a client's licenses as a DataTable. Every data method except that last one writes
 * the full exception to a trace file through Utilidades and then throws a new Exception that
 * carries only the message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// Entidad de Condicion Licencias de los módulos.
    /// </summary>
    public class CondicionLicenciaModel
    {
        #region Constructor
        /// <summary>
        /// Leaves every property at its default: Guid.Empty for ids, zero for numbers,
        /// DateTime.MinValue for dates, false for flags and null for strings and the list.
        /// </summary>
        public CondicionLicenciaModel() { }
        #endregion

        #region Propiedades

            /// <summary>
            /// Marks the item for removal in actualizar. If a stored row with the same
            /// IdCondicionLicencia exists, it is deleted. If none exists, the item is skipped
            /// instead of inserted. The query methods always set it to false.
            /// </summary>
            [DisplayName("Eliminar")]
            public bool Eliminar { get; set; }
            /// <summary>
            /// Key used by actualizar to match the item to a stored row. It is also written as the
            /// key of a newly inserted row, so the caller must assign it before saving a new
            /// condition.
            /// </summary>
            [DisplayName("Id Condicion Licencia")]
            public Guid IdCondicionLicencia { get; set; }
            [DisplayName("Id Licencia")]
            public Guid IdLicencia { get; set; }
            /// <summary>
            /// Filter value for Consultar, which returns the first row whose NumeroDocumento equals
            /// it.
            /// </summary>
            [DisplayName("Numero de documento")]
            public int NumeroDocumento { get; set; }
            [DisplayName("Numero de contrato")]
            public string NumeroContrato { get; set; }
            [DisplayName("Id TipoDocumento")]
            public Guid IdTipoDocumento { get; set; }
            /// <summary>
            /// Maps to the FechaVencimiento column in both directions.
            /// </summary>
            [DisplayName("Fecha vencimiento clave")]
            public DateTime FechaVencimientoClave { get; set; }
            [DisplayName("Id Version")]
            public Guid IdVersion { get; set; }
            [DisplayName("Version de licencia")]
            public string Version { get; set; }
            /// <summary>
            /// Maps to the NumeroEmpleados column in both directions.
            /// </summary>
            [DisplayName("Numero Total Empleados")]
            public int TotalEmpleados { get; set; }
            [DisplayName("Fecha Modificacion")]
            public DateTime FechaModificacion { get; set; }
            /// <summary>
            /// Maps to the SillaRemotas column in both directions.
            /// </summary>
            [DisplayName("Sillas Remotas")]
            public int SillasRemotas { get; set; }
            /// <summary>
            /// Maps to the NumeroUsuarios column in both directions.
            /// </summary>
            [DisplayName("Total Usuarios")]
            public int TotalUsuarios { get; set; }
            [DisplayName("Id Usuario")]
            public Guid IdUsuario { get; set; }            
            [DisplayName("Listado de Modulos")]
            public List<ModuloLicenciaModel> ListadoModulo { get; set; }
            /// <summary>
            /// Maps to the Ano column in both directions.
            /// </summary>
            [DisplayName("Año Clave")]
            public int AnoClave { get; set; }
            [DisplayName("Fecha Pronto Pago")]
            public DateTime FechaProntoPago { get; set; }
            /// <summary>
            /// Used by ConsultarXLicencia to choose the newest record. The first actualizar
            /// overload does not change it on an update, while the overload that receives a context
            /// overwrites it with this value.
            /// </summary>
            [DisplayName("Fecha hora registro")]
            public DateTime FechaHoraRegistro { get; set; }
            [DisplayName("Porcentaje Actualizacion")]
            public decimal PorcentajeActualizacion { get; set; }
            /// <summary>
            /// Maps to the PorcentajeDescto column in both directions.
            /// </summary>
            [DisplayName("Porcentaje Descuento")]
            public decimal PorcentajeDescuento { get; set; }
            /// <summary>
            /// Filled by ConsultarXLicencia but not by Consultar, so after Consultar it holds
            /// false. The actualizar overloads write it back on every update.
            /// </summary>
            [DisplayName("Aprobacion condicion")]
            public bool AprobarCondicion { get; set; }
            /// <summary>
            /// Filled only by ConsultarXLicencia; after Consultar it is Guid.Empty, and actualizar
            /// writes whatever value it holds.
            /// </summary>
            [DisplayName("Id Quien Aprueba")]
            public Guid IdQuienAprueba { get; set; }
            [DisplayName("Motivo Aprobacion")]
            public string MotivoAprobacion { get; set; }
            /// <summary>
            /// Filled only by ConsultarXLicencia; after Consultar it is DateTime.MinValue, and
            /// actualizar writes whatever value it holds.
            /// </summary>
            [DisplayName("Fecha Aprobacion")]
            public DateTime FechaAprobacion { get; set; }
            /// <summary>
            /// Filled only by ConsultarXLicencia, not by Consultar. It is also the join key to
            /// EjecutivoVenta in ConsultarCondLicenciasXLicencia, so a row whose value has no match
            /// there is left out of that table.
            /// </summary>
            [DisplayName("Id Ejecuto Venta")]
            public Guid IdEjecutivoVenta { get; set; }
            [DisplayName("Tipo Movimiento")]
            public string TipoMovimiento { get; set; }
            [DisplayName("Observaciones")]
            public string Observaciones { get; set; }
            /// <summary>
            /// Read by ConsultarXLicencia and written by the single-argument actualizar. The
            /// overload that receives a context neither inserts nor updates it.
            /// </summary>
            [DisplayName("Motivo Rechazo")]
            public string MotivoRechazo { get; set; }

        #endregion

        #region Metodos

            /// <summary>
            /// Metodo que recupera una condicion de licencia por su numero de documento
            /// </summary>
            /// <param name="NumeroDocumento">Numero de documento de la condicion de licencia que se va a recuperar</param>
            /// <returns>Retorna la condicion de licencia encontrada</returns>
            public static CondicionLicenciaModel Consultar(int NumeroDocumento)
            {
                // Stays null when no row matches, so callers must check for null before using the
                // result.
                CondicionLicenciaModel modelo = null;
                try
                {
                    // Creates a new context for this call only. Entities loaded here are not
                    // shared with the contexts of other calls.
                    GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();

                    // The projection runs in the database. It fills only the listed fields, so the
                    // approval fields, IdEjecutivoVenta and MotivoRechazo keep their defaults in
                    // the returned model.
                    var consulta = entidadDatos.CondicionLicencias.Where(c => c.NumeroDocumento == NumeroDocumento)
                        .Select(registro => new CondicionLicenciaModel
                        {
                            Eliminar = false,
                            IdCondicionLicencia = registro.idCondicionLicencia,
                            IdLicencia = registro.idLicencia,
                            NumeroDocumento = registro.NumeroDocumento,
                            NumeroContrato = registro.NumeroContrato,
                            FechaHoraRegistro = registro.FechaHoraRegistro,
                            IdTipoDocumento = registro.idTipoDocumento,
                            FechaVencimientoClave = registro.FechaVencimiento,
                            IdVersion = registro.idVersion,
                            AnoClave = registro.Ano,
                            SillasRemotas = registro.SillaRemotas,
                            TotalUsuarios = registro.NumeroUsuarios,
                            TotalEmpleados = registro.NumeroEmpleados,
                            IdUsuario = registro.idUsuario,
                            PorcentajeActualizacion = registro.PorcentajeActualizacion,
                            PorcentajeDescuento = registro.PorcentajeDescto,
                            FechaProntoPago = (DateTime)registro.FechaProntoPago,
                            TipoMovimiento = registro.TipoMovimiento,
                            Observaciones = registro.Observaciones
                        });


                    // Runs the query and takes the first match. Nothing orders the rows, so if
                    // several rows share the document number, whichever the database returns first
                    // is used.
                    modelo = consulta.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    // Writes the full exception, including the stack trace, to the trace file
                    // before the exception leaves the method.
                    Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de CondicionLicenciaModel " + ex.ToString(), "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                    // Callers receive a plain Exception with only the original message; the full
                    // detail exists only in the trace file.
                    throw new Exception(ex.Message);
                }
                return modelo;
            }

            /// <summary>
            /// Metodo que aplica los cambios a las condiciones de licencia en la base de datos
            /// </summary>
            /// <param name="datosCondicionLicencia">Datos de las condiciones de licencia</param>
            public static void actualizar(BindingList<CondicionLicenciaModel> datosCondicionLicencia)
            {
                // A failure anywhere, including in SaveChanges, is logged and rethrown. Changes of
                // items processed earlier in the loop are then not saved, because saving happens
                // only once, at the end.
                try
                {
                    // The context lives only for this call, so the entities it tracks and the
                    // changes it saves come only from this list.
                    GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();
                    // An empty list makes no changes, and SaveChanges then has nothing to write.
                    foreach (CondicionLicenciaModel itemCondicionLicencia in datosCondicionLicencia)
                    {
                        if (!string.IsNullOrEmpty(itemCondicionLicencia.IdCondicionLicencia.ToString()))
                        {

                            // Queries the database by key. A row added earlier in this same loop
                            // is not yet stored, so it is not found here; a duplicate new Id in
                            // the list therefore leads to a second Add.
                            CondicionLicencia condicionLicencia = entidadDatos.CondicionLicencias.FirstOrDefault(c => c.idCondicionLicencia == itemCondicionLicencia.IdCondicionLicencia);

                            if (condicionLicencia != null)
                            {
                                // Existing row plus Eliminar means delete. Existing row without
                                // Eliminar means update. A missing row without Eliminar means
                                // insert, and a missing row with Eliminar means no action.
                                if (itemCondicionLicencia.Eliminar)
                                {
                                    // Marks the tracked entity as deleted; the DELETE runs only at
                                    // SaveChanges.
                                    entidadDatos.CondicionLicencias.Remove(condicionLicencia);
                                }
                                else
                                {
                                    // Copies the model's values onto the tracked entity so that
                                    // the change tracker records them. A value the caller did not
                                    // fill, such as a default date or Guid.Empty, is stored as
                                    // that default.
                                    condicionLicencia.idCondicionLicencia = itemCondicionLicencia.IdCondicionLicencia;
                                    condicionLicencia.idLicencia = itemCondicionLicencia.IdLicencia;
                                    condicionLicencia.NumeroDocumento = itemCondicionLicencia.NumeroDocumento;
                                    condicionLicencia.NumeroContrato = itemCondicionLicencia.NumeroContrato;
                                    condicionLicencia.FechaHoraRegistro = condicionLicencia.FechaHoraRegistro;
                                    condicionLicencia.idTipoDocumento = itemCondicionLicencia.IdTipoDocumento;
                                    condicionLicencia.FechaVencimiento = itemCondicionLicencia.FechaVencimientoClave;
                                    condicionLicencia.idVersion = itemCondicionLicencia.IdVersion;
                                    condicionLicencia.Ano = itemCondicionLicencia.AnoClave;
                                    condicionLicencia.SillaRemotas = itemCondicionLicencia.SillasRemotas;
                                    condicionLicencia.NumeroUsuarios = itemCondicionLicencia.TotalUsuarios;
                                    condicionLicencia.NumeroEmpleados = itemCondicionLicencia.TotalEmpleados;
                                    condicionLicencia.idUsuario = itemCondicionLicencia.IdUsuario;
                                    condicionLicencia.PorcentajeActualizacion = itemCondicionLicencia.PorcentajeActualizacion;
                                    condicionLicencia.PorcentajeDescto = itemCondicionLicencia.PorcentajeDescuento;
                                    condicionLicencia.FechaProntoPago = itemCondicionLicencia.FechaProntoPago;
                                    condicionLicencia.AprobarCondicion = itemCondicionLicencia.AprobarCondicion;
                                    condicionLicencia.idQuienAprueba = itemCondicionLicencia.IdQuienAprueba;
                                    condicionLicencia.MotivoAprobacion = itemCondicionLicencia.MotivoAprobacion;
                                    condicionLicencia.FechaAprobacion = itemCondicionLicencia.FechaAprobacion;
                                    condicionLicencia.idEjecutivoVenta = itemCondicionLicencia.IdEjecutivoVenta;
                                    condicionLicencia.TipoMovimiento = itemCondicionLicencia.TipoMovimiento;
                                    condicionLicencia.Observaciones = itemCondicionLicencia.Observaciones;
                                    condicionLicencia.MotivoRechazo = itemCondicionLicencia.MotivoRechazo;
                                }
                            }
                            else
                            {
                                if (!itemCondicionLicencia.Eliminar)
                                {
                                    // Builds a new entity from every mapped field of the item,
                                    // including the key, because the insert uses the
                                    // caller-supplied IdCondicionLicencia.
                                    CondicionLicencia registroCondicionLicencia = new CondicionLicencia();
                                    registroCondicionLicencia.idCondicionLicencia = itemCondicionLicencia.IdCondicionLicencia;
                                    registroCondicionLicencia.idLicencia = itemCondicionLicencia.IdLicencia;
                                    registroCondicionLicencia.NumeroDocumento = itemCondicionLicencia.NumeroDocumento;
                                    registroCondicionLicencia.NumeroContrato = itemCondicionLicencia.NumeroContrato;
                                    registroCondicionLicencia.FechaHoraRegistro = itemCondicionLicencia.FechaHoraRegistro;
                                    registroCondicionLicencia.idTipoDocumento = itemCondicionLicencia.IdTipoDocumento;
                                    registroCondicionLicencia.FechaVencimiento = itemCondicionLicencia.FechaVencimientoClave;
                                    registroCondicionLicencia.idVersion = itemCondicionLicencia.IdVersion;
                                    registroCondicionLicencia.Ano = itemCondicionLicencia.AnoClave;
                                    registroCondicionLicencia.SillaRemotas = itemCondicionLicencia.SillasRemotas;
                                    registroCondicionLicencia.NumeroUsuarios = itemCondicionLicencia.TotalUsuarios;
                                    registroCondicionLicencia.NumeroEmpleados = itemCondicionLicencia.TotalEmpleados;
                                    registroCondicionLicencia.idUsuario = itemCondicionLicencia.IdUsuario;
                                    registroCondicionLicencia.PorcentajeActualizacion = itemCondicionLicencia.PorcentajeActualizacion;
                                    registroCondicionLicencia.PorcentajeDescto = itemCondicionLicencia.PorcentajeDescuento;
                                    registroCondicionLicencia.FechaProntoPago = itemCondicionLicencia.FechaProntoPago;
                                    registroCondicionLicencia.AprobarCondicion = itemCondicionLicencia.AprobarCondicion;
                                    registroCondicionLicencia.idQuienAprueba = itemCondicionLicencia.IdQuienAprueba;
                                    registroCondicionLicencia.MotivoAprobacion = itemCondicionLicencia.MotivoAprobacion;
                                    registroCondicionLicencia.FechaAprobacion = itemCondicionLicencia.FechaAprobacion;
                                    registroCondicionLicencia.idEjecutivoVenta = itemCondicionLicencia.IdEjecutivoVenta;
                                    registroCondicionLicencia.TipoMovimiento = itemCondicionLicencia.TipoMovimiento;
                                    registroCondicionLicencia.Observaciones = itemCondicionLicencia.Observaciones;
                                    registroCondicionLicencia.MotivoRechazo = itemCondicionLicencia.MotivoRechazo;
                                    // Only registers the insert; the row is written at
                                    // SaveChanges.
                                    entidadDatos.CondicionLicencias.Add(registroCondicionLicencia);
                                }
                            }
                        }
                    }
                    // Writes all queued inserts, updates and deletes of the list in one call. If
                    // it throws, the catch block logs the error and rethrows.
                    entidadDatos.SaveChanges();
                }
                catch (Exception ex)
                {
                    // Same logging as the other methods, and the same message text as the other
                    // overload, so the trace alone does not show which overload failed.
                    Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de CondicionLicenciaModel " + ex.ToString(), "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                    // The original stack trace reaches only the trace file; the caller gets a new
                    // Exception with the message.
                    throw new Exception(ex.Message);
                }
            }


            /// <summary>
            /// Metodo que aplica los cambios a las condiciones de licencia en la base de datos
            /// </summary>
            /// <param name="datosCondicionLicencia">Datos de las condiciones de licencia</param>
            /// <param name="entidadDatos">Contexto de datos sobre el que se aplican los cambios</param>
            public static void actualizar(BindingList<CondicionLicenciaModel> datosCondicionLicencia, GarbetraSISDBEntities entidadDatos)
            {
                // The caller owns the context and its lifetime. This method neither creates nor
                // disposes it, so the context may be shared with other work.
                try
                {

                    // Same insert, update and delete rules as the other overload, applied to the
                    // caller's context.
                    foreach (CondicionLicenciaModel itemCondicionLicencia in datosCondicionLicencia)
                    {
                        if (!string.IsNullOrEmpty(itemCondicionLicencia.IdCondicionLicencia.ToString()))
                        {

                            // Runs against the supplied context. A row already tracked there comes
                            // back as the same tracked instance, including any edits the caller
                            // made earlier.
                            CondicionLicencia condicionLicencia = entidadDatos.CondicionLicencias.FirstOrDefault(c => c.idCondicionLicencia == itemCondicionLicencia.IdCondicionLicencia);

                            if (condicionLicencia != null)
                            {
                                if (itemCondicionLicencia.Eliminar)
                                {
                                    // Queues the delete in the shared context; it is written at
                                    // the SaveChanges below.
                                    entidadDatos.CondicionLicencias.Remove(condicionLicencia);
                                }
                                else
                                {
                                    // Unlike the other overload, this one writes FechaHoraRegistro
                                    // from the model and does not write MotivoRechazo.
                                    condicionLicencia.idCondicionLicencia = itemCondicionLicencia.IdCondicionLicencia;
                                    condicionLicencia.idLicencia = itemCondicionLicencia.IdLicencia;
                                    condicionLicencia.NumeroDocumento = itemCondicionLicencia.NumeroDocumento;
                                    condicionLicencia.NumeroContrato = itemCondicionLicencia.NumeroContrato;
                                    condicionLicencia.FechaHoraRegistro = itemCondicionLicencia.FechaHoraRegistro;
                                    condicionLicencia.idTipoDocumento = itemCondicionLicencia.IdTipoDocumento;
                                    condicionLicencia.FechaVencimiento = itemCondicionLicencia.FechaVencimientoClave;
                                    condicionLicencia.idVersion = itemCondicionLicencia.IdVersion;
                                    condicionLicencia.Ano = itemCondicionLicencia.AnoClave;
                                    condicionLicencia.SillaRemotas = itemCondicionLicencia.SillasRemotas;
                                    condicionLicencia.NumeroUsuarios = itemCondicionLicencia.TotalUsuarios;
                                    condicionLicencia.NumeroEmpleados = itemCondicionLicencia.TotalEmpleados;
                                    condicionLicencia.idUsuario = itemCondicionLicencia.IdUsuario;
                                    condicionLicencia.PorcentajeActualizacion = itemCondicionLicencia.PorcentajeActualizacion;
                                    condicionLicencia.PorcentajeDescto = itemCondicionLicencia.PorcentajeDescuento;
                                    condicionLicencia.FechaProntoPago = itemCondicionLicencia.FechaProntoPago;
                                    condicionLicencia.AprobarCondicion = itemCondicionLicencia.AprobarCondicion;
                                    condicionLicencia.idQuienAprueba = itemCondicionLicencia.IdQuienAprueba;
                                    condicionLicencia.MotivoAprobacion = itemCondicionLicencia.MotivoAprobacion;
                                    condicionLicencia.FechaAprobacion = itemCondicionLicencia.FechaAprobacion;
                                    condicionLicencia.idEjecutivoVenta = itemCondicionLicencia.IdEjecutivoVenta;
                                    condicionLicencia.TipoMovimiento = itemCondicionLicencia.TipoMovimiento;
                                    condicionLicencia.Observaciones = itemCondicionLicencia.Observaciones;
                                }
                            }
                            else
                            {
                                if (!itemCondicionLicencia.Eliminar)
                                {
                                    // The inserted entity does not receive MotivoRechazo, so that
                                    // column gets whatever default the entity or the database
                                    // gives it.
                                    CondicionLicencia registroCondicionLicencia = new CondicionLicencia();
                                    registroCondicionLicencia.idCondicionLicencia = itemCondicionLicencia.IdCondicionLicencia;
                                    registroCondicionLicencia.idLicencia = itemCondicionLicencia.IdLicencia;
                                    registroCondicionLicencia.NumeroDocumento = itemCondicionLicencia.NumeroDocumento;
                                    registroCondicionLicencia.NumeroContrato = itemCondicionLicencia.NumeroContrato;
                                    registroCondicionLicencia.FechaHoraRegistro = itemCondicionLicencia.FechaHoraRegistro;
                                    registroCondicionLicencia.idTipoDocumento = itemCondicionLicencia.IdTipoDocumento;
                                    registroCondicionLicencia.FechaVencimiento = itemCondicionLicencia.FechaVencimientoClave;
                                    registroCondicionLicencia.idVersion = itemCondicionLicencia.IdVersion;
                                    registroCondicionLicencia.Ano = itemCondicionLicencia.AnoClave;
                                    registroCondicionLicencia.SillaRemotas = itemCondicionLicencia.SillasRemotas;
                                    registroCondicionLicencia.NumeroUsuarios = itemCondicionLicencia.TotalUsuarios;
                                    registroCondicionLicencia.NumeroEmpleados = itemCondicionLicencia.TotalEmpleados;
                                    registroCondicionLicencia.idUsuario = itemCondicionLicencia.IdUsuario;
                                    registroCondicionLicencia.PorcentajeActualizacion = itemCondicionLicencia.PorcentajeActualizacion;
                                    registroCondicionLicencia.PorcentajeDescto = itemCondicionLicencia.PorcentajeDescuento;
                                    registroCondicionLicencia.FechaProntoPago = itemCondicionLicencia.FechaProntoPago;
                                    registroCondicionLicencia.AprobarCondicion = itemCondicionLicencia.AprobarCondicion;
                                    registroCondicionLicencia.idQuienAprueba = itemCondicionLicencia.IdQuienAprueba;
                                    registroCondicionLicencia.MotivoAprobacion = itemCondicionLicencia.MotivoAprobacion;
                                    registroCondicionLicencia.FechaAprobacion = itemCondicionLicencia.FechaAprobacion;
                                    registroCondicionLicencia.idEjecutivoVenta = itemCondicionLicencia.IdEjecutivoVenta;
                                    registroCondicionLicencia.TipoMovimiento = itemCondicionLicencia.TipoMovimiento;
                                    registroCondicionLicencia.Observaciones = itemCondicionLicencia.Observaciones;
                                    // Registers the insert in the caller's context; nothing
                                    // reaches the database before SaveChanges.
                                    entidadDatos.CondicionLicencias.Add(registroCondicionLicencia);
                                }
                            }
                        }
                    }
                    // Saves every pending change in the supplied context. This includes changes
                    // the caller queued before this call, not only those made from the list.
                    entidadDatos.SaveChanges();
                }
                catch (Exception ex)
                {
                    // The message text is identical to the single-argument overload's, so the two
                    // cannot be told apart in the trace file.
                    Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de CondicionLicenciaModel " + ex.ToString(), "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                    // Rethrows with only the message. The caller's context still holds the unsaved
                    // changes after a failure.
                    throw new Exception(ex.Message);
                }
            }
            
            /// <summary>
            /// Metodo que recupera la condicion de licencia mas reciente de una licencia
            /// </summary>
            /// <param name="IdLicencia">Identificador de la licencia</param>
            /// <returns>Retorna la condicion de licencia encontrada</returns>
            public static CondicionLicenciaModel ConsultarXLicencia(Guid IdLicencia)
            {
                // Null is returned when the license has no condition records.
                CondicionLicenciaModel modelo = null;
                try
                {
                    // A new context is created per call, as in Consultar.
                    GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();

                    // Sorting by FechaHoraRegistro descending puts the newest row first. For
                    // example, with rows registered at 10:00 and 12:00 on the same day, the 12:00
                    // row is returned.
                    var consulta = entidadDatos.CondicionLicencias.Where(c => c.idLicencia == IdLicencia)
                        .OrderByDescending(c => c.FechaHoraRegistro)
                        .Select(registro => new CondicionLicenciaModel
                        {
                            Eliminar = false,
                            IdCondicionLicencia = registro.idCondicionLicencia,
                            IdLicencia = registro.idLicencia,
                            NumeroDocumento = registro.NumeroDocumento,
                            NumeroContrato = registro.NumeroContrato,
                            FechaHoraRegistro = registro.FechaHoraRegistro,
                            IdTipoDocumento = registro.idTipoDocumento,
                            FechaVencimientoClave = registro.FechaVencimiento,
                            IdVersion = registro.idVersion,
                            AnoClave = registro.Ano,
                            SillasRemotas = registro.SillaRemotas,
                            TotalUsuarios = registro.NumeroUsuarios,
                            TotalEmpleados = registro.NumeroEmpleados,
                            IdUsuario = registro.idUsuario,
                            PorcentajeActualizacion = registro.PorcentajeActualizacion,
                            PorcentajeDescuento = registro.PorcentajeDescto,
                            FechaProntoPago = (DateTime)registro.FechaProntoPago,
                            TipoMovimiento = registro.TipoMovimiento,
                            AprobarCondicion = (bool)registro.AprobarCondicion,
                            IdQuienAprueba = (Guid)registro.idQuienAprueba,
                            MotivoAprobacion = registro.MotivoAprobacion,
                            FechaAprobacion = (DateTime)registro.FechaAprobacion,
                            IdEjecutivoVenta = registro.idEjecutivoVenta,
                            Observaciones = registro.Observaciones,
                            MotivoRechazo = registro.MotivoRechazo
                        });


                    // Runs the ordered query and takes only the newest row. If two rows have the
                    // same FechaHoraRegistro, nothing decides which one comes first.
                    modelo = consulta.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    // Logs with the same message text as Consultar, so a failure here appears in
                    // the trace as a Consultar error.
                    Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de CondicionLicenciaModel " + ex.ToString(), "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                    // The caller receives only the message; the full exception is in the trace
                    // file.
                    throw new Exception(ex.Message);
                }
                return modelo;
            }
            /// <summary>
            /// Metodo para consultar las condiciones de licencia asociadas a las licencias de un cliente
            /// </summary>
            /// <param name="IdCliente">Identificador del cliente</param>
            /// <returns>Tabla con las condiciones de licencia ordenadas por fecha de registro</returns>
            public static DataTable ConsultarCondLicenciasXLicencia(Guid IdCliente)
            {
                // Returns one row per condition of every license owned by the client, ordered from
                // oldest to newest by FechaHoraRegistro. All the joins are inner joins, so a
                // condition whose Version or EjecutivoVenta is missing, or whose license's
                // TipoLicencia or UsoLicencia is missing, does not appear. The columns
                // FechaVencimiento and NumeroUsuarios are not prefixed with a table name and
                // resolve through the joined tables.
                string consultaCLicencias = "Select Licencia.NumeroLicencia,CondicionLicencia.NumeroContrato,FechaVencimiento " +
                  "                  ,TipoLicencia.Descripcion as TipoLicencia,UsoLicencia.Descripcion as Uso                          " +
                  "                  ,Licencia.Ubicacion, Licencia.idLicencia,CondicionLicencia.TipoMovimiento                         " +
                  "                  ,CondicionLicencia.idCondicionLicencia,CondicionLicencia.FechaHoraRegistro                        " +
                  "                  ,Version.Nombre as Version,CondicionLicencia.SillaRemotas,NumeroUsuarios                          " +
                  "                  ,CondicionLicencia.PorcentajeActualizacion, CondicionLicencia.PorcentajeDescto                    " +
                  "                  ,CondicionLicencia.FechaProntoPago, EjecutivoVenta.Nombre as EjecutivoComercial                   " +
                  "                  ,CondicionLicencia.Observaciones,CondicionLicencia.idUsuario from CondicionLicencia               " +
                  "               inner join Licencia on CondicionLicencia.idLicencia = Licencia.idLicencia                         " +
                  "               inner join Version on CondicionLicencia.idVersion = Version.idVersion                             " +
                  "               inner join EjecutivoVenta on CondicionLicencia.idEjecutivoVenta = EjecutivoVenta.idEjecutivoVenta " +
                  "               inner join TipoLicencia on TipoLicencia.idTipoLicencia = Licencia.idTipoLicencia                  " +
                  "               inner join UsoLicencia on UsoLicencia.idUsoLicencia = Licencia.idUsoLicencia                      " +
                  "               where Licencia.idCliente = @IdCliente                             " +
                  "				                Order by CondicionLicencia.FechaHoraRegistro asc                   ";


                // The client id is passed as a named parameter instead of being joined into the
                // SQL text. Its key must match the @IdCliente placeholder in the query exactly.
                Dictionary<string, object> parametrosQueryLicencias = new Dictionary<string, object>();
                parametrosQueryLicencias.Add("@IdCliente", IdCliente);
                // Unlike the other methods, this one has no try/catch, so any error from AccesoSQL
                // reaches the caller without being written to the trace file.
                DataTable dtCondLiceContratos = AccesoSQL.EjecutarQuery(consultaCLicencias, parametrosQueryLicencias);
                // The table's column names are the SQL aliases, for example TipoLicencia, Uso,
                // Version and EjecutivoComercial, so callers must read columns by those names.
                return dtCondLiceContratos;
            }
        #endregion
    }
}
