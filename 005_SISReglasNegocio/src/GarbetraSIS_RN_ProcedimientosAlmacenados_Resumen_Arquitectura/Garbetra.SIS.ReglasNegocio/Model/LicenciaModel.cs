/*
 * Maps license records between the database and a bindable model, reading them through the Entity
 * Framework context or through a parameterized SQL query, and writing them back in batches. The
 * three single-record lookups turn a Licencias row into a new LicenciaModel and return null when
 * nothing matches. ConsultarLicenciasXCliente instead returns a DataTable joined with the license
 * type and usage descriptions. The two actualizar overloads walk a BindingList, turn each item
 * into a delete, an update or an insert, and commit everything with one SaveChanges call. Every
 * Entity Framework method writes failures to a trace file and then throws a new Exception that
 * carries only the original message.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Data;
using System.Collections.Generic;


namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// DisplayName supplies the caption that component-model consumers, such as bound controls,
    /// show for each property. The database methods below fill only some properties. The rest, such
    /// as UsoLicencia, TipoLicencia, Porcentaje, Condicion, Identificacion, EsValida and Mensaje,
    /// keep their defaults unless a caller sets them.
    /// </summary>
    public class LicenciaModel
    {
        public LicenciaModel()
        {

        }
        
        /// <summary>
        /// Both actualizar overloads read this flag. When it is true and a row with the same
        /// IdLicencia exists, that row is removed. When it is true and no row exists, the item is
        /// skipped instead of inserted. The Consultar methods always set it to false.
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        [DisplayName("Id Licencia")]
        public Guid IdLicencia { get; set; }

        /// <summary>
        /// Held as int here, but actualizar stores it through an Int16 cast, so in the default
        /// unchecked context a value outside -32768..32767 wraps around; for example, 40000 is
        /// written as -25536.
        /// </summary>
        [DisplayName("Nro Licencia")]
        public int NumeroLicencia { get; set; }

        [DisplayName("Id Cliente")]
        public Guid IdCliente { get; set; }

        [DisplayName("Id UsoLicencia")]
        public Guid IdUsoLicencia { get; set; }

        [DisplayName("UsoLicencia")]
        public string UsoLicencia { get; set; }

        [DisplayName("Id TipoLicencia")]
        public Guid IdTipoLicencia { get; set; }

        [DisplayName("TipoLicencia")]
        public string TipoLicencia { get; set; }

        [DisplayName("NumeroFactura")]
        public string NumeroFactura { get; set; }

        /// <summary>
        /// Filled from the entity through an explicit Guid cast when reading, and written back
        /// unchanged by actualizar.
        /// </summary>
        [DisplayName("Licencia Padre")]
        public Guid IdLicenciaPadre { get; set; }
        
        [DisplayName("Porcentaje")]
        public decimal Porcentaje { get; set; }

        [DisplayName("Ubicacion")]
        public string Ubicacion { get; set; }

        [DisplayName("IdUsuario")]
        public Guid IdUsuario { get; set; }

        [DisplayName("Condicion de licencia")]
        public CondicionLicenciaModel Condicion { get; set; }                   

        [DisplayName("Codigo de Identificacion")]
        public IdentificacionLicenciaModel Identificacion { get; set; }

        [DisplayName("Licencia Valida")]
        public bool EsValida { get; set; }

        [DisplayName("Mensaje")]
        public string Mensaje { get; set; }

        [DisplayName("CodigoTipoLicencia")]
        public string CodigoTipoLicencia { get; set; }

        [DisplayName("Nombre Licencia")]
        public string Nombre { get; set; }

        [DisplayName("Lista reglas Validacion")]
        public List<ReglasValidacion> ListadoReglasValidacion { get; set; }

        [DisplayName("Fecha")]
        public DateTime Fecha { get; set; }

        /// <summary>
        /// Read with an explicit DateTime cast; only the actualizar overload that opens its own
        /// context writes it back.
        /// </summary>
        [DisplayName("FechaGarantia")]
        public DateTime FechaGarantia { get; set; }

        [DisplayName("XML Condicion")]
        public String XMLCondicionLicencia { get; set; }

        [DisplayName("Licencia Demo")]
        public bool EsDemo { get; set; }

        [DisplayName("Estado de la licencia")]
        public String Estado { get; set; }

        [DisplayName("Seleecionar")]
        public Boolean Seleccionar { get; set; }
        /// <summary>
        /// Metodo encargado de consultar una licencia
        /// </summary>
        /// <param name="NumeroLicencia">Numero de la licencia a consultar</param>
        /// <returns>instancia de la clase licencia</returns>
        public static LicenciaModel Consultar(int NumeroLicencia)
        {
            // Looks up the license by its number. FirstOrDefault returns the first match, or
            // leaves resultado null when there is none, so callers must check for null. The
            // projection runs inside the query and fills only the id, number, client, date, usage
            // and type ids, invoice, parent, location, user and warranty date; all other
            // properties stay at their defaults.
            LicenciaModel resultado = null;
            GarbetraSISDBEntities entidadDatos;

            try
            {
                // Se abre el contexto de la base de datos
                entidadDatos = new GarbetraSISDBEntities();
                // Busqueda del dato en la base de datos
                resultado = entidadDatos.Licencias.Where(c => c.NumeroLicencia == NumeroLicencia)
                     .Select(registro => new LicenciaModel
                     {
                         Eliminar = false,
                         IdLicencia = registro.idLicencia,
                         NumeroLicencia = registro.NumeroLicencia,
                         IdCliente = registro.idCliente,
                         Fecha = registro.Fecha,
                         IdUsoLicencia = registro.idUsoLicencia,                         
                         IdTipoLicencia = registro.idTipoLicencia,                         
                         NumeroFactura = registro.NumeroFactura,
                         IdLicenciaPadre = (Guid)registro.idLicenciaPadre,
                         Ubicacion = registro.Ubicacion,
                         IdUsuario = registro.idUsuario,
                         FechaGarantia = (DateTime)registro.FechaGarantia
                     }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes only to this trace
                // file. The caller gets a new Exception with just the message, so the original
                // exception type is not visible upstream.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de LicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Same projection as the number-based lookup, but matched on the license Guid instead of
        /// the number.
        /// </summary>
        public static LicenciaModel Consultar(Guid IdLicencia)
        {
            LicenciaModel resultado = null;
            GarbetraSISDBEntities entidadDatos;

            try
            {
                // Se abre el contexto de la base de datos
                entidadDatos = new GarbetraSISDBEntities();
                // Busqueda del dato en la base de datos
                resultado = entidadDatos.Licencias.Where(c => c.idLicencia == IdLicencia)
                     .Select(registro => new LicenciaModel
                     {
                         Eliminar = false,
                         IdLicencia = registro.idLicencia,
                         NumeroLicencia = registro.NumeroLicencia,
                         IdCliente = registro.idCliente,
                         Fecha = registro.Fecha,
                         IdUsoLicencia = registro.idUsoLicencia,                         
                         IdTipoLicencia = registro.idTipoLicencia,                         
                         NumeroFactura = registro.NumeroFactura,
                         IdLicenciaPadre = (Guid)registro.idLicenciaPadre,
                         Ubicacion = registro.Ubicacion,
                         IdUsuario = registro.idUsuario,
                         FechaGarantia = (DateTime)registro.FechaGarantia
                     }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de LicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Metodo encargado de actualizar las licencias
        /// </summary>
        /// <param name="datosLicencia">
        /// Coleccion de datos del tipo licencia
        /// </param>
        public static void actualizar(BindingList<LicenciaModel> datosLicencia)
        {
            // One context is opened and reused for every item, so all deletes, updates and inserts
            // are tracked together and written by the single SaveChanges at the end; if that call
            // fails, none of this batch's changes are stored. Example: a list holding an existing
            // row marked Eliminar, an existing row that was edited, and an unmarked item with a
            // new Guid produces one delete, one update and one insert in the same save.
            try
            {
                // Se abre el contexto de la base de datos
                GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();

                // Se recorre la lista de todas las licencias y se realizan las operaciones de insertar, borrar y modificar a traves del entity
                foreach (LicenciaModel itemLicencia in datosLicencia)
                {
                    // se define un dbrow de la clase entidad
                    if (!string.IsNullOrEmpty(itemLicencia.IdLicencia.ToString()))
                    {
                        // This query goes to the database, so it does not see entities added
                        // earlier in the same loop; two list items with the same new IdLicencia
                        // would both be queued for insertion.
                        Licencia dbrow = entidadDatos.Licencias.FirstOrDefault(c => c.idLicencia == itemLicencia.IdLicencia);

                        // Si el dato existe se hace un update a los datos en la base de datos
                        // de lo contrario se inserta en la base de datos
                        if (dbrow != null)
                        {
                            if (itemLicencia.Eliminar)
                            {
                                entidadDatos.Licencias.Remove(dbrow);
                            }
                            else
                            {
                                // The key is set to the value it was just matched on, so it does
                                // not change; the other assignments overwrite the tracked row with
                                // the model's values.
                                dbrow.idLicencia = itemLicencia.IdLicencia;
                                dbrow.NumeroLicencia = (Int16)itemLicencia.NumeroLicencia;
                                dbrow.idCliente = itemLicencia.IdCliente;
                                dbrow.Fecha = itemLicencia.Fecha;
                                dbrow.idUsoLicencia = itemLicencia.IdUsoLicencia;                                
                                dbrow.idTipoLicencia = itemLicencia.IdTipoLicencia;                                
                                dbrow.NumeroFactura = itemLicencia.NumeroFactura;
                                dbrow.idLicenciaPadre = itemLicencia.IdLicenciaPadre;
                                dbrow.Ubicacion = itemLicencia.Ubicacion;
                                dbrow.idUsuario = itemLicencia.IdUsuario;
                                dbrow.FechaGarantia = itemLicencia.FechaGarantia;
                            }
                        }
                        else
                        {
                            // A deletion request for a row that is not in the database has nothing
                            // to remove, so it is dropped without notice.
                            if (!itemLicencia.Eliminar)
                            {
                                // Se actualiza la entidad licencia
                                Licencia _dbrow = new Licencia();

                                _dbrow.idLicencia = itemLicencia.IdLicencia;
                                _dbrow.NumeroLicencia = (Int16)itemLicencia.NumeroLicencia;
                                _dbrow.idCliente = itemLicencia.IdCliente;
                                _dbrow.Fecha = itemLicencia.Fecha;
                                _dbrow.idUsoLicencia = itemLicencia.IdUsoLicencia;                                
                                _dbrow.idTipoLicencia = itemLicencia.IdTipoLicencia;                                
                                _dbrow.NumeroFactura = itemLicencia.NumeroFactura;
                                _dbrow.idLicenciaPadre = itemLicencia.IdLicenciaPadre;
                                _dbrow.Ubicacion = itemLicencia.Ubicacion;
                                _dbrow.idUsuario = itemLicencia.IdUsuario;
                                _dbrow.FechaGarantia = itemLicencia.FechaGarantia;

                                // Add only marks the entity for insertion; the row reaches the
                                // database when SaveChanges runs after the loop.
                                entidadDatos.Licencias.Add(_dbrow);
                            }
                        }
                    }
                }

                // Se aplican los cambios realizados al modelo de datos.
                entidadDatos.SaveChanges();
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de LicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Works like the other overload but on a context owned by the caller, so the caller
        /// controls its lifetime. The SaveChanges here also commits any other pending changes that
        /// context already tracks. This version never assigns FechaGarantia: updates keep the
        /// stored value, and inserts leave whatever default the new entity has.
        /// </summary>
        public static void actualizar(BindingList<LicenciaModel> datosLicencia, GarbetraSISDBEntities entidadDatos)
        {
            try
            {
                // Se recorre la lista de todas las licencias y se realizan las operaciones de insertar, borrar y modificar a traves del entity
                foreach (LicenciaModel itemLicencia in datosLicencia)
                {
                    // se define un dbrow de la clase entidad
                    if (!string.IsNullOrEmpty(itemLicencia.IdLicencia.ToString()))
                    {
                        Licencia dbrow = entidadDatos.Licencias.FirstOrDefault(c => c.idLicencia == itemLicencia.IdLicencia);

                        // Si el dato existe se hace un update a los datos en la base de datos
                        // de lo contrario se inserta en la base de datos
                        if (dbrow != null)
                        {
                            if (itemLicencia.Eliminar)
                            {
                                entidadDatos.Licencias.Remove(dbrow);
                            }
                            else
                            {
                                dbrow.idLicencia = itemLicencia.IdLicencia;
                                dbrow.NumeroLicencia = (Int16)itemLicencia.NumeroLicencia;
                                dbrow.idCliente = itemLicencia.IdCliente;
                                dbrow.Fecha = itemLicencia.Fecha;
                                dbrow.idUsoLicencia = itemLicencia.IdUsoLicencia;                                
                                dbrow.idTipoLicencia = itemLicencia.IdTipoLicencia;                                
                                dbrow.NumeroFactura = itemLicencia.NumeroFactura;
                                dbrow.idLicenciaPadre = itemLicencia.IdLicenciaPadre;
                                dbrow.Ubicacion = itemLicencia.Ubicacion;
                                dbrow.idUsuario = itemLicencia.IdUsuario;
                            }
                        }
                        else
                        {
                            if (!itemLicencia.Eliminar)
                            {
                                // Se actualiza la entidad licencia
                                Licencia _dbrow = new Licencia();

                                _dbrow.idLicencia = itemLicencia.IdLicencia;
                                _dbrow.NumeroLicencia = (Int16)itemLicencia.NumeroLicencia;
                                _dbrow.idCliente = itemLicencia.IdCliente;
                                _dbrow.Fecha = itemLicencia.Fecha;
                                _dbrow.idUsoLicencia = itemLicencia.IdUsoLicencia;                                
                                _dbrow.idTipoLicencia = itemLicencia.IdTipoLicencia;                                
                                _dbrow.NumeroFactura = itemLicencia.NumeroFactura;
                                _dbrow.idLicenciaPadre = itemLicencia.IdLicenciaPadre;
                                _dbrow.Ubicacion = itemLicencia.Ubicacion;
                                _dbrow.idUsuario = itemLicencia.IdUsuario;

                                entidadDatos.Licencias.Add(_dbrow);

                            }
                        }
                    }
                }

                // Se aplican los cambios realizados al modelo de datos.
                entidadDatos.SaveChanges();
            }
            catch (Exception ex)
            {
                // Nothing is undone on the caller's context here; after a failure its tracked
                // entities still hold whatever changes were applied before the error.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de LicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Narrows the number lookup to one client by matching both IdCliente and NumeroLicencia.
        /// It returns the first match or null, with the same partial projection as Consultar.
        /// </summary>
        public static LicenciaModel ConsultarXCliente(Guid IdCliente, int NumeroLicencia)
        {
            LicenciaModel resultado = null;
            GarbetraSISDBEntities entidadDatos;

            try
            {
                // Se abre el contexto de la base de datos
                entidadDatos = new GarbetraSISDBEntities();
                // Busqueda del dato en la base de datos
                resultado = entidadDatos.Licencias.Where(c => c.idCliente==IdCliente && c.NumeroLicencia == NumeroLicencia)
                     .Select(registro => new LicenciaModel
                     {
                         Eliminar = false,
                         IdLicencia = registro.idLicencia,
                         NumeroLicencia = registro.NumeroLicencia,
                         IdCliente = registro.idCliente,
                         Fecha = registro.Fecha,
                         IdUsoLicencia = registro.idUsoLicencia,                         
                         IdTipoLicencia = registro.idTipoLicencia,                         
                         NumeroFactura = registro.NumeroFactura,
                         IdLicenciaPadre = (Guid)registro.idLicenciaPadre,
                         Ubicacion = registro.Ubicacion,
                         IdUsuario = registro.idUsuario,
                         FechaGarantia = (DateTime)registro.FechaGarantia
                     }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de LicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Metodo encargado de consultar las licencias de un cliente
        /// </summary>
        /// <param name="IdCliente">Identificador del cliente</param>
        /// <returns>Tabla con las licencias de un cliente</returns>
        public static DataTable ConsultarLicenciasXCliente(Guid IdCliente)
        {
            //Defino la consulta sql
            string consultaSql = @"select licencia.idLicencia,TipoLicencia.Descripcion as TipoLicencia,UsoLicencia.Descripcion as Uso, Licencia.Ubicacion,Licencia.NumeroLicencia from licencia 
									inner join TipoLicencia on Licencia.idTipoLicencia = TipoLicencia.idTipoLicencia
                                    inner join UsoLicencia on Licencia.idUsoLicencia = UsoLicencia.idUsoLicencia
									where Licencia.idCliente=@IdCliente                                                                 ";
            //Creo la lista de parametros que espera para esta consulta
            Dictionary<string, object> parametros = new Dictionary<string, object>();
            //Le asigno al parametro @IdCliente el valor contenido en IdCliente
            parametros.Add("@IdCliente", IdCliente);
            // Se invoca la consulta configurada
            DataTable TablaRepLicenciasxCliente = AccesoSQL.EjecutarQuery(consultaSql, parametros);
            // The SQL text is fixed, and the client id travels as the @IdCliente parameter. The
            // inner joins drop any license whose type or usage id has no matching row. The
            // returned table holds the columns idLicencia, TipoLicencia, Uso, Ubicacion and
            // NumeroLicencia. This method has no catch, so any exception raised here reaches the
            // caller without being written to the trace file.
            return TablaRepLicenciasxCliente;

        }         
    }
}
