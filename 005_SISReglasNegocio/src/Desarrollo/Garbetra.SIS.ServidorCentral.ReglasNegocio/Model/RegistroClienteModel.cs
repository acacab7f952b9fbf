/*
 * Reads, licenses and saves client records kept in the central database, and exposes each record
 * as a bindable model with display names. Consultar and ObtenerLicencia look up a client by tax id
 * through Entity Framework. ObtenerLicencia then calls a licence-validation stored procedure and
 * builds a LicenciaModel from its output values and rows, calling further procedures for
 * validation rules, licence modules and a condition XML. Actualizar applies a list of edited
 * models back to the table and commits once at the end. Every method except the two DataTable
 * queries logs failures and rethrows a new Exception that keeps only the message.
 */
namespace Garbetra.SIS.ReglasNegocio.Model
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Linq;

    /// <summary>
    /// 12/4/2017
    /// Nueva base de datos centra. Clase para los consultas de datos se REALIZAN DESDE Garbetra.SIS.ServidorCentral.ReglasNegocio
    /// </summary>
    public class RegistroClienteCentralModel
    {
        #region Metodos Get/Set Propiedades
        /// <summary>
        /// Not a column. Actualizar reads it: a matched row with this flag set is removed, and an
        /// unmatched one is skipped.
        /// </summary>
        [System.ComponentModel.DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        /// <summary>
        /// Primary key that Actualizar matches against idRegistroCliente to choose between update,
        /// delete and insert.
        /// </summary>
        [System.ComponentModel.DisplayName("Id Cliente")]
        public Guid IdCliente { get; set; }

        /// <summary>
        /// Compared for equality with the NIT passed to Consultar and ObtenerLicencia.
        /// ObtenerLicencia sets it to null on the placeholder it returns for an unregistered
        /// client.
        /// </summary>
        [System.ComponentModel.DisplayName("Id Tributario")]
        public string IdTributario { get; set; }

        [System.ComponentModel.DisplayName("Fecha Ingreso")]
        public DateTime FechaIngreso { get; set; }

        [System.ComponentModel.DisplayName("Nombre Cliente")]
        public string Nombre { get; set; }

        [System.ComponentModel.DisplayName("Direccion")]
        public string Direccion { get; set; }

        [System.ComponentModel.DisplayName("Telefono")]
        public string Telefono { get; set; }

        [System.ComponentModel.DisplayName("Id Ciudad")]
        public Guid IdCiudad { get; set; }

        [System.ComponentModel.DisplayName("Activo")]
        public bool Activo { get; set; }

        [System.ComponentModel.DisplayName("Pagina WEB")]
        public string PaginaWEB { get; set; }

        /// <summary>
        /// Has no DisplayName and is filled only by ObtenerLicencia. Consultar leaves it unset.
        /// </summary>
        public LicenciaModel Licencia { get; set; }

        /// <summary>
        /// Read through the Ciudad navigation when querying. Actualizar never writes it back.
        /// </summary>
        [System.ComponentModel.DisplayName("Nombre Ciudad")]
        public String NombreCiudad { get; set; }

        [System.ComponentModel.DisplayName("DV")]
        public string DV { get; set; }

        #endregion
        #region Metodos
        /// <summary>
        /// Used by the query projections below and by the placeholder record that ObtenerLicencia
        /// builds when no client matches.
        /// </summary>
        public RegistroClienteCentralModel()
        { }

        /// <summary>
        /// 12/4/2017
        /// Metodo que consulta a los datos del cliente en la nueva base de datos central
        /// </summary>
        public static RegistroClienteCentralModel Consultar(string nitCliente)
        {
            // Stays null when no row has the given tax id, so the caller gets null rather than an
            // exception for an unknown client.
            RegistroClienteCentralModel datos = null;
            try
            {
                // A new context is created for each call, so the result reflects current database
                // state and no tracked entities are shared with other methods.
                GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();
                // The projection, including the join implied by Ciudad.Nombre, runs in the
                // database. FirstOrDefault applies no ordering, so if several rows share the tax
                // id, which one is returned is not defined by this query.
                datos = (from registro in entidadDatos.RegistroClienteServers
                              where registro.idTributario == nitCliente
                              select new RegistroClienteCentralModel
                              {
                                  // Starts false so that a record sent back through Actualizar is
                                  // kept unless the user sets the flag.
                                  Eliminar = false,
                                  IdCliente = registro.idRegistroCliente,
                                  IdTributario = registro.idTributario,
                                  FechaIngreso = registro.FechaIngreso,
                                  Nombre = registro.Nombre,
                                  Direccion = registro.Direccion,
                                  Telefono = registro.Telefono,
                                  IdCiudad =registro.idCiudad,
                                  Activo=registro.Activo,
                                  PaginaWEB=registro.PaginaWEB,
                                  NombreCiudad=registro.Ciudad.Nombre,
                                  DV=registro.DV
                              }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Logging here is forced on by the last argument, and the log receives the full
                // exception text including the stack trace.
                Utilidades.EscribirArchivoSERVERSeguimiento("Genero error metodo consultar de RegistroClienteModel " + ex.ToString(), @"C:\Ofimatica\GarbetraEnterprise\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);
                // The caller receives only the message. The original exception type and inner
                // details remain only in the log.
                throw new Exception(ex.Message);
            }
            // Either the first matching record or null.
            return datos;
        }

        /// <summary>
        /// 11/08/2017
        /// DBMonitorSIS: Metodo que consulta la Licencia para la conexión remota o para el Widows Watching
        /// </summary>
        /// <param name="NitCliente">Empresa Asociada</param>
        /// <param name="CodigoIdentificacion">Identificación asociada al cliente</param>
        /// <returns>Licencia Valida</returns>
        public static RegistroClienteCentralModel ObtenerLicencia(string NitCliente, string CodigoIdentificacion, string IPPublicaConecto, bool activaLogSeguimiento, Guid? idLicenciaCliente)
        {
            // Each trace line in this method is written only when activaLogSeguimiento is true.
            Utilidades.EscribirArchivoSERVERSeguimiento("Inicio ObtenerLicencia desde el servidor central: " + NitCliente + ", Codigo " + CodigoIdentificacion, "", "LogSEVERSeguimientoGarbetraSIS.txt", activaLogSeguimiento);
            
            RegistroClienteCentralModel datos = null;
            try
            {
                GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();
                // Same projection as Consultar. The client lookup and the licence procedure below
                // are independent, so a missing client does not stop licence validation.
                datos = (from registro in entidadDatos.RegistroClienteServers
                         where registro.idTributario == NitCliente
                         select new RegistroClienteCentralModel
                         {
                             Eliminar = false,
                             IdCliente = registro.idRegistroCliente,
                             IdTributario = registro.idTributario,
                             FechaIngreso = registro.FechaIngreso,
                             Nombre = registro.Nombre,
                             Direccion = registro.Direccion,
                             Telefono = registro.Telefono,
                             IdCiudad = registro.idCiudad,
                             Activo = registro.Activo,
                             PaginaWEB = registro.PaginaWEB,
                             NombreCiudad = registro.Ciudad.Nombre,
                             DV=registro.DV
                         }).FirstOrDefault();

                // Logged whether or not a client was found.
                Utilidades.EscribirArchivoSERVERSeguimiento("Consulto el id cliente " + NitCliente + " desde el servidor central", "", "LogSEVERSeguimientoGarbetraSIS.txt", activaLogSeguimiento);

                // Replaces the missing client with a placeholder so that datos.Licencia can be
                // assigned below without a null check. The caller tells this case apart by
                // IdTributario being null, while Nombre carries the message.
                if (datos == null)
                {
                    datos = new RegistroClienteCentralModel();
                    datos.IdTributario = null;
                    datos.Nombre = "Cliente NO esta matriculado en el Nuevo sistema central de seguridad";
                }
              
                // The NIT and code are sent to this procedure as received, without being checked
                // against the client lookup above.
                string nombreSP = "spGarbetraSIS_ObtenerLicencia";
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("@pNitClienteEnviado", NitCliente);
                param.Add("@pCodigoServerEnviado", CodigoIdentificacion);
                param.Add("@pIPConectoServer", IPPublicaConecto);
                // These three entries, valued with the text OUTPUT, match by name the three values
                // that EjecutarSPObtenerLicencia returns through its ref arguments below.
                param.Add("@pLicenciaValida", "OUTPUT");
                param.Add("@pMensajeDevolver", "OUTPUT");
                param.Add("@pLicenciaDemo", "OUTPUT");
                // The licence id parameter is added only when the caller supplies one, so the
                // procedure sees it as absent otherwise.
                if (idLicenciaCliente.HasValue)
                {
                    param.Add("@pIdLicenciaEnviada", idLicenciaCliente);
                }
                
                //Datos SP de validacion
                string mensajeDevolver = "";
                // Both flags start false and the message starts empty. They are passed by ref to
                // the procedure call and later forwarded to the XML procedure.
                bool licenciaValida = false;//Licencia valida
                bool licenciaDemo = false;//Licencia de prueba
                //Parametros tabla configuracion global

                DataTable dtConfigGlobal = AccesoSQL.EjecutarSP("spGarbetraSIS_ObtenerConfiguracionGlobal",null);


                //Ejecutar SP de validación
                DataTable dtDatos = AccesoSQL.EjecutarSPObtenerLicencia(nombreSP, param, ref licenciaValida, ref mensajeDevolver, ref licenciaDemo);
                // Logged after the procedure returns. A failure inside it goes straight to the
                // catch block and skips this line.
                Utilidades.EscribirArchivoSERVERSeguimiento("Ejecuto SP  EjecutarSPObtenerLicencia  desde el servidor central", "", "LogSEVERSeguimientoGarbetraSIS.txt", activaLogSeguimiento);


                // Built from the procedure's output values before any row is read. With zero rows,
                // the caller still gets EsValida, Mensaje, EsDemo and an empty rule list, but no
                // Identificacion or Condicion.
                LicenciaModel licencia = new LicenciaModel();
                licencia.EsValida = licenciaValida;
                licencia.Mensaje = mensajeDevolver;
                licencia.EsDemo = licenciaDemo;
                licencia.ListadoReglasValidacion = new List<ReglasValidacion>();
                // Attached by reference, so everything set on licencia inside the loop is visible
                // through datos.Licencia.
                datos.Licencia = licencia;
                // Each row overwrites the same licencia, identification, condition, rule list,
                // module list and XML. With several rows, the values of the last row remain.
                foreach (DataRow drDatos in dtDatos.Rows)
                {
                    // Guids are parsed from text. A DBNull column becomes an empty string, and the
                    // Guid constructor then throws a FormatException, which the outer catch logs
                    // and rethrows.
                    licencia.IdLicencia = new Guid(drDatos["idLicencia"].ToString());
                    // Parsed from the column's text, so a DBNull value throws here as well.
                    licencia.NumeroLicencia = Convert.ToInt32(drDatos["NumeroLicencia"].ToString());
                    licencia.IdCliente = new Guid(drDatos["idCliente"].ToString());
                    licencia.IdUsoLicencia = new Guid(drDatos["idUsoLicencia"].ToString());
                    licencia.IdTipoLicencia = new Guid(drDatos["idTipoLicencia"].ToString());
                    licencia.CodigoTipoLicencia = drDatos["CodigoTipoLicencia"].ToString();
                    licencia.Ubicacion = drDatos["Ubicacion"].ToString();
                    licencia.TipoLicencia = drDatos["TipoLicencia"].ToString();
                    //Identificacion
                    IdentificacionLicenciaModel identificacion = new IdentificacionLicenciaModel();
                    identificacion.IdIdentificacion = new Guid(drDatos["idIdentificacionLicencia"].ToString());
                    identificacion.CodigoIdentificacion = drDatos["CodigoIdentificacion"].ToString();
                    identificacion.IPPublica = drDatos["IPConecto"].ToString();
                    // Converts the raw column value. DBNull in Aprobado or Activo throws an
                    // InvalidCastException.
                    identificacion.Aprobado = Convert.ToBoolean(drDatos["Aprobado"]);
                    identificacion.Activo = Convert.ToBoolean(drDatos["Activo"]);
                    datos.Licencia.Identificacion = identificacion;

                    //Condicion
                    CondicionLicenciaModel condicion = new CondicionLicenciaModel();
                    condicion.NumeroDocumento = Convert.ToInt32(drDatos["NumeroDocumento"].ToString());
                    // The FechaVencimiento column maps to FechaVencimientoClave. Several columns
                    // below also map to differently named properties, for example NumeroEmpleados
                    // to TotalEmpleados and SillaRemotas to SillasRemotas.
                    condicion.FechaVencimientoClave = Convert.ToDateTime(drDatos["FechaVencimiento"]);
                    condicion.IdVersion = new Guid(drDatos["idVersion"].ToString());
                    condicion.Version = drDatos["VersionERP"].ToString();
                    condicion.TotalEmpleados = Convert.ToInt32(drDatos["NumeroEmpleados"]);
                    condicion.FechaModificacion = Convert.ToDateTime(drDatos["FechaModificacion"]);
                    condicion.SillasRemotas = Convert.ToInt32(drDatos["SillaRemotas"]);
                    condicion.TotalUsuarios = Convert.ToInt32(drDatos["NumeroUsuarios"]);
                    condicion.IdCondicionLicencia = new Guid(drDatos["idCondicionLicencia"].ToString());
                    // AnoClave has no DBNull check and is converted directly.
                    condicion.AnoClave = Convert.ToInt32(drDatos["AnoClave"]);
                    datos.Licencia.Condicion = condicion;

                    //Tipo Licencia Validaciones
                    Dictionary<string, object> paramTL = new Dictionary<string, object>();
                    // Rules are loaded for the licence type of the current row, with one procedure
                    // call per row.
                    paramTL.Add("@pidTipoLicencia", licencia.IdTipoLicencia);
                    DataTable dtLicencias = AccesoSQL.EjecutarSP("spGarbetraSIS_ObtenerReglasValidacionxTipoLicencia", paramTL);
                    // Logged after each row's rule query.
                    Utilidades.EscribirArchivoSERVERSeguimiento("Obtuvo ReglasValidacionxTipoLicencia  desde el servidor central", "", "LogSEVERSeguimientoGarbetraSIS.txt", activaLogSeguimiento);

                    // A new list for each row replaces the empty list created before the loop.
                    List<ReglasValidacion> listaReglaValidacion = new List<ReglasValidacion>();
                    foreach (DataRow drDatosTL in dtLicencias.Rows)
                    {
                        ReglasValidacion reglaItem = new ReglasValidacion();
                        reglaItem.idReglaValidacion = new Guid(drDatosTL["idReglaValidacion"].ToString());
                        reglaItem.Nombre = drDatosTL["Nombre"].ToString();
                        reglaItem.NombreSP = drDatosTL["NombreSP"].ToString();
                        reglaItem.SPValidacion = drDatosTL["SPValidacion"].ToString();
                        reglaItem.Ejecucion = Convert.ToInt32(drDatosTL["Ejecucion"]);
                        reglaItem.VersionSP = Convert.ToInt32(drDatosTL["VersionSP"]);
                        reglaItem.CodigoMensaje = Convert.ToInt32(drDatosTL["CodigoMensaje"]);
                        // The optional range and message columns are copied only when not DBNull,
                        // so a rule without an informative range keeps its default values for
                        // InformativoRangoINI and InformativoRangoFIN.
                        if (drDatosTL["InformativoRangoINI"] != DBNull.Value)
                        {
                            reglaItem.InformativoRangoINI = Convert.ToInt32(drDatosTL["InformativoRangoINI"]);
                        }
                        if (drDatosTL["InformativoRangoFIN"] != DBNull.Value) {
                            reglaItem.InformativoRangoFIN = Convert.ToInt32(drDatosTL["InformativoRangoFIN"]);
                        }
                        if (drDatosTL["InformativoMensaje"] != DBNull.Value) {
                            reglaItem.InformativoMensaje = drDatosTL["InformativoMensaje"].ToString();
                        }
                        // Warning range bounds are handled the same way. Either bound can be
                        // missing on its own.
                        if (drDatosTL["AdvertenciaRangoINI"] != DBNull.Value)
                        {
                            reglaItem.AdvertenciaRangoINI = Convert.ToInt32(drDatosTL["AdvertenciaRangoINI"]);
                        }
                        if (drDatosTL["AdvertenciaRangoFIN"] != DBNull.Value)
                        {
                            reglaItem.AdvertenciaRangoFIN = Convert.ToInt32(drDatosTL["AdvertenciaRangoFIN"]);
                        }
                        if (drDatosTL["AdvertenciaMensaje"] != DBNull.Value)
                        {
                            reglaItem.AdvertenciaMensaje = drDatosTL["AdvertenciaMensaje"].ToString();
                        }
                        // The restrictive limit and its message are also optional. Rows without
                        // them leave the defaults in place.
                        if (drDatosTL["RestrictivoTOPE"] != DBNull.Value)
                        {
                            reglaItem.RestrictivoTOPE = Convert.ToInt32(drDatosTL["RestrictivoTOPE"]);
                        }
                        if (drDatosTL["RestrictivoMensaje"] != DBNull.Value)
                        {
                            reglaItem.RestrictivoMensaje = drDatosTL["RestrictivoMensaje"].ToString();
                        }
                        // Filled from OrdenEjecucionRegla. The list is not sorted here, so rules
                        // keep the order the procedure returned.
                        reglaItem.OrdenEjecucion = Convert.ToInt32(drDatosTL["OrdenEjecucionRegla"]);
                        // Every loaded rule starts with an attempt count of zero.
                        reglaItem.NumeroIntento = 0;
                        // No DBNull check on this flag, so a null value throws.
                        reglaItem.MuestraMensajeCliente = Convert.ToBoolean(drDatosTL["MuestraMensajeCliente"]);
                        listaReglaValidacion.Add(reglaItem);
                    }
                    // Replaces the rule list of the shared licence. The last row processed decides
                    // the final list.
                    datos.Licencia.ListadoReglasValidacion = listaReglaValidacion;

                    //CondicionLicencia
                    Dictionary<string, object> paramCL = new Dictionary<string, object>();
                    // Modules are looked up by the condition id of the current row.
                    paramCL.Add("@pidCondicionLicencia", condicion.IdCondicionLicencia);
                    DataTable dtModulos = AccesoSQL.EjecutarSP("spGarbetraSIS_ObtenerCondicionModuloLicencia", paramCL);
                    List<ModuloLicenciaModel> listaModulo = new List<ModuloLicenciaModel>();
                    foreach (DataRow drDatosCL in dtModulos.Rows) {
                        ModuloLicenciaModel moduloItem = new ModuloLicenciaModel();
                        moduloItem.IdModuloLicencia = new Guid(drDatosCL["idModuloLicencia"].ToString());
                        moduloItem.IdCondicionLicencia = new Guid(drDatosCL["idCondicionLicencia"].ToString());
                        moduloItem.IdModulo = new Guid(drDatosCL["idModulo"].ToString());
                        moduloItem.Modulo = drDatosCL["NombreModulo"].ToString();
                        // Module user counts and licence values are converted without DBNull
                        // checks. ValorLicencia becomes a decimal.
                        moduloItem.TotalUsuario = Convert.ToInt32(drDatosCL["NumeroUsuario"]);
                        moduloItem.Valor = Convert.ToDecimal(drDatosCL["ValorLicencia"]);
                        moduloItem.CodigoModulo = drDatosCL["CodigoModulo"].ToString();
                        listaModulo.Add(moduloItem);
                    }
                    // Hung on the condition object created for this row, not on the licence
                    // itself.
                    datos.Licencia.Condicion.ListadoModulo = listaModulo;

                    // The condition XML procedure receives the condition id together with the
                    // original NIT, the code, and the three output values of the validation
                    // procedure.
                    Dictionary<string, object> paramCX = new Dictionary<string, object>();
                    paramCX.Add("@pidCondicionLicencia", condicion.IdCondicionLicencia);
                    paramCX.Add("@pNitCliente", NitCliente);
                    paramCX.Add("@pCodigoServer", CodigoIdentificacion);
                    paramCX.Add("@pLicenciaValida", licenciaValida);
                    paramCX.Add("@pMensajeLicencia", mensajeDevolver);
                    paramCX.Add("@pLicenciaDemo", licenciaDemo);
                    DataTable dtCondicionXML = AccesoSQL.EjecutarSP("spGarbetraSIS_ArmarXMLCondicionTipoLicencia", paramCX);
                    // With several rows the last XML wins. With no rows XMLCondicionLicencia keeps
                    // whatever the previous step left.
                    foreach (DataRow drCondicionXML in dtCondicionXML.Rows)
                    {
                        licencia.XMLCondicionLicencia = drCondicionXML["XMLCondicionLicencia"].ToString();
                    }
                }

                // Runs after the row loop, whether or not any rows came back. When the demo flag
                // is set, it replaces the rule list and the XML built in the loop, but not the
                // modules or the condition.
                if (licenciaDemo)
                {
                    // Written whenever the demo flag is set by the validation procedure.
                    Utilidades.EscribirArchivoSERVERSeguimiento("Genera licencia de prueba no valida", "", "LogSEVERSeguimientoGarbetraSIS.txt", activaLogSeguimiento);
                    //Tipo Licencia Validaciones
                    Dictionary<string, object> paramTL = new Dictionary<string, object>();
                    // DBNull is passed instead of a licence type id, leaving it to the procedure
                    // to decide which rules apply.
                    paramTL.Add("@pidTipoLicencia", DBNull.Value);
                    DataTable dtLicencias = AccesoSQL.EjecutarSP("spGarbetraSIS_ObtenerReglasValidacionxTipoLicencia", paramTL);
                    Utilidades.EscribirArchivoSERVERSeguimiento("Obtuvo ReglasValidacionxTipoLicencia  desde el servidor central", "", "LogSEVERSeguimientoGarbetraSIS.txt", activaLogSeguimiento);

                    // Same row-to-rule mapping as in the main loop: optional columns are copied
                    // only when not DBNull, and NumeroIntento starts at zero.
                    List<ReglasValidacion> listaReglaValidacion = new List<ReglasValidacion>();
                    foreach (DataRow drDatosTL in dtLicencias.Rows)
                    {
                        ReglasValidacion reglaItem = new ReglasValidacion();
                        reglaItem.idReglaValidacion = new Guid(drDatosTL["idReglaValidacion"].ToString());
                        reglaItem.Nombre = drDatosTL["Nombre"].ToString();
                        reglaItem.NombreSP = drDatosTL["NombreSP"].ToString();
                        reglaItem.SPValidacion = drDatosTL["SPValidacion"].ToString();
                        reglaItem.Ejecucion = Convert.ToInt32(drDatosTL["Ejecucion"]);
                        reglaItem.VersionSP = Convert.ToInt32(drDatosTL["VersionSP"]);
                        reglaItem.CodigoMensaje = Convert.ToInt32(drDatosTL["CodigoMensaje"]);
                        // Each optional column is checked against DBNull before conversion, as in
                        // the main loop.
                        if (drDatosTL["InformativoRangoINI"] != DBNull.Value)
                        {
                            reglaItem.InformativoRangoINI = Convert.ToInt32(drDatosTL["InformativoRangoINI"]);
                        }
                        if (drDatosTL["InformativoRangoFIN"] != DBNull.Value)
                        {
                            reglaItem.InformativoRangoFIN = Convert.ToInt32(drDatosTL["InformativoRangoFIN"]);
                        }
                        if (drDatosTL["InformativoMensaje"] != DBNull.Value)
                        {
                            reglaItem.InformativoMensaje = drDatosTL["InformativoMensaje"].ToString();
                        }
                        if (drDatosTL["AdvertenciaRangoINI"] != DBNull.Value)
                        {
                            reglaItem.AdvertenciaRangoINI = Convert.ToInt32(drDatosTL["AdvertenciaRangoINI"]);
                        }
                        if (drDatosTL["AdvertenciaRangoFIN"] != DBNull.Value)
                        {
                            reglaItem.AdvertenciaRangoFIN = Convert.ToInt32(drDatosTL["AdvertenciaRangoFIN"]);
                        }
                        if (drDatosTL["AdvertenciaMensaje"] != DBNull.Value)
                        {
                            reglaItem.AdvertenciaMensaje = drDatosTL["AdvertenciaMensaje"].ToString();
                        }
                        if (drDatosTL["RestrictivoTOPE"] != DBNull.Value)
                        {
                            reglaItem.RestrictivoTOPE = Convert.ToInt32(drDatosTL["RestrictivoTOPE"]);
                        }
                        if (drDatosTL["RestrictivoMensaje"] != DBNull.Value)
                        {
                            reglaItem.RestrictivoMensaje = drDatosTL["RestrictivoMensaje"].ToString();
                        }
                        // Order comes straight from the column and is not re-sorted here.
                        reglaItem.OrdenEjecucion = Convert.ToInt32(drDatosTL["OrdenEjecucionRegla"]);
                        reglaItem.NumeroIntento = 0;
                        reglaItem.MuestraMensajeCliente = Convert.ToBoolean(drDatosTL["MuestraMensajeCliente"]);
                        listaReglaValidacion.Add(reglaItem);
                    }
                    // Overwrites any list set for a licence row above.
                    datos.Licencia.ListadoReglasValidacion = listaReglaValidacion;

                    Dictionary<string, object> paramCX = new Dictionary<string, object>();
                    // DBNull replaces the condition id. Because of this, a demo licence can get
                    // its XML even when the validation procedure returned no rows.
                    paramCX.Add("@pidCondicionLicencia", DBNull.Value);
                    paramCX.Add("@pNitCliente", NitCliente);
                    paramCX.Add("@pCodigoServer", CodigoIdentificacion);
                    // The output values of the validation procedure are forwarded unchanged,
                    // including the demo flag, which is true on this path.
                    paramCX.Add("@pLicenciaValida", licenciaValida);
                    paramCX.Add("@pMensajeLicencia", mensajeDevolver);
                    paramCX.Add("@pLicenciaDemo", licenciaDemo);
                    DataTable dtCondicionXML = AccesoSQL.EjecutarSP("spGarbetraSIS_ArmarXMLCondicionTipoLicencia", paramCX);
                    // As in the main loop, only the last returned row's XML is kept.
                    foreach (DataRow drCondicionXML in dtCondicionXML.Rows)
                    {
                        licencia.XMLCondicionLicencia = drCondicionXML["XMLCondicionLicencia"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike in Consultar and Actualizar, error logging here also depends on
                // activaLogSeguimiento. With it off, the error is rethrown without being logged.
                Utilidades.EscribirArchivoSERVERSeguimiento("Genero error metodo ObtenerLicencia " + ex.ToString(), "", "LogSEVERSeguimientoGarbetraSIS.txt", activaLogSeguimiento);
                // Only the message reaches the caller, so the failing row or procedure can be
                // identified only from the log.
                throw new Exception(ex.Message);
            }
            // On a normal return this is never null: either the found client or the placeholder,
            // always with Licencia set.
            return datos;
        }
        /// <summary>
        /// 12/4/2017
        /// Metodo que Actualiza los datos la nueva base de datos central
        /// </summary>
        public static void Actualizar(BindingList<RegistroClienteCentralModel> datosRegistroCliente)
        {
            try
            {
                // The context tracks every removal, update and insert made in the loop until the
                // single SaveChanges below.
                GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();
                #region USUARIOS EN PROCESO DE ELIMINACION U OPERACIONES CRUD
                // Each item becomes a delete, an update, an insert or nothing, depending on
                // whether its id already exists and on its Eliminar flag.
                foreach (RegistroClienteCentralModel itemCliente in datosRegistroCliente)
                {
                    if (!string.IsNullOrEmpty(itemCliente.IdCliente.ToString()))
                    {
                        // One database query per item. Entities added earlier in this loop are not
                        // in the database yet, so two items with the same new IdCliente are both
                        // added.
                        RegistroClienteServer datos = entidadDatos.RegistroClienteServers.Where(c => c.idRegistroCliente == itemCliente.IdCliente).FirstOrDefault();
                        if (datos != null)
                        {
                            // Deletion happens only for rows that exist. The other fields of a
                            // flagged item are ignored.
                            if (itemCliente.Eliminar)
                            {
                                entidadDatos.RegistroClienteServers.Remove(datos);

                            }
                            else
                            {
                                #region Actualizar Datos
                                // Every stored column is overwritten with the model's value.
                                // NombreCiudad and Licencia are not persisted.
                                datos.idRegistroCliente = itemCliente.IdCliente;
                                datos.idTributario = itemCliente.IdTributario;
                                datos.FechaIngreso = itemCliente.FechaIngreso;
                                datos.Nombre = itemCliente.Nombre;
                                datos.Direccion = itemCliente.Direccion;
                                datos.Telefono = itemCliente.Telefono;
                                datos.idCiudad = itemCliente.IdCiudad;
                                datos.Activo = itemCliente.Activo;
                                datos.PaginaWEB = itemCliente.PaginaWEB;
                                datos.DV = itemCliente.DV;
                                #endregion
                            }
                        }
                        else
                        {
                            // An item flagged for deletion that has no stored row is skipped
                            // silently.
                            if (!itemCliente.Eliminar)
                            {
                                #region Nuevo registro
                                // The new row takes IdCliente as its key, so the caller must
                                // supply the Guid.
                                RegistroClienteServer item = new RegistroClienteServer();
                                item.idRegistroCliente = itemCliente.IdCliente;
                                item.idTributario = itemCliente.IdTributario;
                                item.FechaIngreso = itemCliente.FechaIngreso;
                                item.Nombre = itemCliente.Nombre;
                                item.Direccion = itemCliente.Direccion;
                                item.Telefono = itemCliente.Telefono;
                                item.idCiudad = itemCliente.IdCiudad;
                                item.Activo = itemCliente.Activo;
                                item.PaginaWEB = itemCliente.PaginaWEB;
                                item.DV = itemCliente.DV;

                                // Only added to the context here. Nothing reaches the database
                                // until SaveChanges.
                                entidadDatos.RegistroClienteServers.Add(item);
                                #endregion
                            }
                        }
                    }
                }
                #endregion

                // One SaveChanges for the whole list, so Entity Framework commits all deletes,
                // updates and inserts together. If any of them fails, none is saved.
                entidadDatos.SaveChanges();

            }
            catch (Exception ex)
            {
                // Logging is forced on, and the full exception text goes to the log.
                Utilidades.EscribirArchivoSERVERSeguimiento("Genero error metodo actualizar de RegistroClienteModel " + ex.ToString(), @"C:\Ofimatica\GarbetraEnterprise\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);
                // Rethrown with only the message. Changes that were not saved stay only in this
                // local context.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Actualiza dentro de la transaccion de otro metodo la entidad de base de datos.
        /// 12/04/2017
        /// </summary>
        public static void Actualizar(BindingList<RegistroClienteCentralModel> datosRegistroCliente, GarbetraSISDBEntities entidadDatos)
        {
            // Does the same work as the overload above but uses the caller's context. Everything
            // it changes joins whatever the caller already has pending in that context.
            try
            {
                #region USUARIOS EN PROCESO DE ELIMINACION U OPERACIONES CRUD
                foreach (RegistroClienteCentralModel itemCliente in datosRegistroCliente)
                {
                    if (!string.IsNullOrEmpty(itemCliente.IdCliente.ToString()))
                    {
                        // Goes through the caller's context, so rows the caller already loaded are
                        // returned as the same tracked instances.
                        RegistroClienteServer datos = entidadDatos.RegistroClienteServers.Where(c => c.idRegistroCliente == itemCliente.IdCliente).FirstOrDefault();
                        if (datos != null)
                        {
                            if (itemCliente.Eliminar)
                            {
                                // The removal is only marked here and is committed by the
                                // SaveChanges below.
                                entidadDatos.RegistroClienteServers.Remove(datos);

                            }
                            else
                            {
                                #region Actualizar Datos
                                // Same field-by-field overwrite as the first overload. City name
                                // and licence are not stored.
                                datos.idRegistroCliente = itemCliente.IdCliente;
                                datos.idTributario = itemCliente.IdTributario;
                                datos.FechaIngreso = itemCliente.FechaIngreso;
                                datos.Nombre = itemCliente.Nombre;
                                datos.Direccion = itemCliente.Direccion;
                                datos.Telefono = itemCliente.Telefono;
                                datos.idCiudad = itemCliente.IdCiudad;
                                datos.Activo = itemCliente.Activo;
                                datos.PaginaWEB = itemCliente.PaginaWEB;
                                datos.DV = itemCliente.DV;
                                #endregion
                            }
                        }
                        else
                        {
                            // Items with Eliminar set and no stored row are ignored, as in the
                            // first overload.
                            if (!itemCliente.Eliminar)
                            {
                                #region Nuevo registro
                                RegistroClienteServer item = new RegistroClienteServer();

                                item.idRegistroCliente = itemCliente.IdCliente;
                                item.idTributario = itemCliente.IdTributario;
                                item.FechaIngreso = itemCliente.FechaIngreso;
                                item.Nombre = itemCliente.Nombre;
                                item.Direccion = itemCliente.Direccion;
                                item.Telefono = itemCliente.Telefono;
                                item.idCiudad = itemCliente.IdCiudad;
                                item.Activo = itemCliente.Activo;
                                item.PaginaWEB = itemCliente.PaginaWEB;
                                item.DV = itemCliente.DV;

                                // Queued in the shared context, alongside any entities the caller
                                // added.
                                entidadDatos.RegistroClienteServers.Add(item);
                                #endregion
                            }
                        }
                    }
                }
                #endregion

                // This SaveChanges also commits every other pending change of the caller's
                // context, not only the rows touched in this method.
                entidadDatos.SaveChanges();

            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSERVERSeguimiento("Genero error metodo actualizar de RegistroClienteModel " + ex.ToString(), @"C:\Ofimatica\GarbetraEnterprise\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);
                // The caller receives a new exception with only the message, and its context may
                // still hold the unsaved changes.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Passes the NIT text unchanged to a stored procedure and returns its rows as an untyped
        /// DataTable. How matching is done depends on the procedure.
        /// </summary>
        public static DataTable ConsultarXLike(string Nit)
        {
            string nombreSP;
            nombreSP = "spGarbetraSIS_ConsultarClienteXNit";
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("@NIT", Nit);
            DataTable datos = AccesoSQL.EjecutarSP(nombreSP, param);
            return datos;
        }
        public static DataTable ConsultarCliente(string Nit)
        {
            string nombreSP;
            // A direct query on the RegistroCliente table, not the RegistroClienteServers set used
            // by the Entity Framework methods. The NIT is bound as a parameter rather than
            // concatenated into the text.
            nombreSP = "select * from RegistroCliente where idTributario = @NIT";
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("@NIT", Nit);
            // Returns every column of every matching row with no mapping to the model, and an
            // unknown NIT gives whatever EjecutarQuery returns when there are no rows.
            DataTable datos = AccesoSQL.EjecutarQuery(nombreSP, param);
            return datos;
        }

        #endregion
    }
}
