/*
 * Runs raw SQL text or stored procedures against SQL Server and returns the rows as a DataTable.
 * The overloads differ mainly in where the connection comes from: the store connection inside the
 * GarbetraSISDBEntities Entity Framework connection string, a caller-supplied plain connection
 * string, or a caller's open connection and transaction. Parameters arrive as a name-to-value
 * dictionary, and each entry becomes one SqlParameter. A SqlException is caught and rethrown as a
 * plain Exception carrying only its message. The licence variant also copies named output
 * parameters back into ref arguments after the rows are loaded.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.EntityClient;
using System.Data.SqlClient;

namespace Garbetra.SIS.ReglasNegocio
{
    /// <summary>
    /// Static helpers only: no state is kept between calls, and each call builds its own command.
    /// </summary>
    public class AccesoSQL
    {
        /// <summary>
        /// Metodo encargado de ejecutar un query SQL
        /// </summary>
        /// <param name="querySQL">Recibe la sentencia select</param>
        /// <returns></returns>
        public static DataTable EjecutarQuery(String querySQL)
        {
            // The named entry holds an Entity Framework connection string, and
            // EntityConnection.StoreConnection exposes the plain ADO.NET string inside it that
            // SqlConnection needs. If the entry is missing, the indexer returns null and reading
            // ConnectionString throws NullReferenceException.
            String strConexion = ConfigurationManager.ConnectionStrings["GarbetraSISDBEntities"].ConnectionString;
            EntityConnection strEntity = new EntityConnection(strConexion);
            SqlConnection sqlConexion = new SqlConnection(strEntity.StoreConnection.ConnectionString);
            // The text is sent as is, with the default Text command type and no parameters, so any
            // values must already be written into querySQL.
            SqlCommand sqlComando = new SqlCommand(querySQL, sqlConexion);
            DataTable tablaResultados = new DataTable();

            try
            {
                sqlConexion.Open();
                // Load reads the reader through and takes column names and types from the result
                // schema, so a query matching no rows gives a table with columns but no rows.
                tablaResultados.Load(sqlComando.ExecuteReader());
            }
            catch (SqlException Ex)
            {
                // Only the message is passed on, not the SqlException type or its error number, so
                // callers have to catch Exception.
                throw new Exception(Ex.Message);
            }
            finally
            {
                // Close runs on success and on failure, so the connection is released even when
                // the query throws.
                sqlConexion.Close();
            }

            return tablaResultados;
        }

        /// <summary>
        /// Sobrecarga para ejecutar un query SQL pero con parametros
        /// </summary>
        /// <param name="querySQL">Query SQL</param>
        /// <param name="parametros">Parametros que necesita el Query</param>
        /// <returns></returns>
        public static DataTable EjecutarQuery(String querySQL, Dictionary<String, Object> parametros)
        {
            String strConexion = ConfigurationManager.ConnectionStrings["GarbetraSISDBEntities"].ConnectionString;
            EntityConnection strEntity = new EntityConnection(strConexion);
            SqlConnection sqlConexion = new SqlConnection(strEntity.StoreConnection.ConnectionString);
            SqlCommand sqlComando = new SqlCommand(querySQL, sqlConexion);
            
            // A null dictionary means no parameters, and an empty one adds none.
            if (parametros != null)
            {
                foreach (KeyValuePair<String, Object> par in parametros){
                    // The SQL type is inferred from the value's .NET type. The key must match the
                    // placeholder in the text; for example, key "@id" binds WHERE id = @id.
                    SqlParameter parametro = new SqlParameter(par.Key, par.Value);
                    sqlComando.Parameters.Add(parametro);
                }
            }

            DataTable tablaResultados = new DataTable();

            try
            {
                sqlConexion.Open();
                tablaResultados.Load(sqlComando.ExecuteReader());
            }
            catch (SqlException Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
                sqlConexion.Close();
            }

            return tablaResultados;
        }

        /// <summary>
        /// Sobrecarga para ejecutar un query SQL pero con parametros
        /// </summary>
        /// <param name="querySQL">Query SQL</param>
        /// <param name="parametros">Parametros que necesita el Query</param>
        /// <returns></returns>
        public static DataTable EjecutarQuery(String querySQL, Dictionary<String, Object> parametros, String conexionDataBase)
        {
            // conexionDataBase must be a plain ADO.NET connection string, not an Entity Framework
            // one, because it goes straight into SqlConnection.
            SqlConnection sqlConexion = new SqlConnection(conexionDataBase);
            SqlCommand sqlComando = new SqlCommand(querySQL, sqlConexion);

            if (parametros != null)
            {
                foreach (KeyValuePair<String, Object> par in parametros)
                {
                    SqlParameter parametro = new SqlParameter(par.Key, par.Value);
                    sqlComando.Parameters.Add(parametro);
                }
            }

            DataTable tablaResultados = new DataTable();

            try
            {
                sqlConexion.Open();
                tablaResultados.Load(sqlComando.ExecuteReader());
            }
            catch (SqlException Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
                sqlConexion.Close();
            }

            return tablaResultados;
        }

        /// <summary>
        /// Sobrecarga para ejecutar un query SQL pero con parametros
        /// </summary>
        /// <param name="querySQL">Query SQL</param>
        /// <param name="parametros">Parametros que necesita el Query</param>
        /// <param name="conexionSQL">Conexion ya iniciada para una transaccion</param>
        /// <param name="transaccion">Transaccion iniciada</param>
        /// <returns></returns>
        public static DataTable EjecutarQuery(String querySQL, Dictionary<String, Object> parametros, SqlConnection conexionSQL, SqlTransaction transaccion)
        {
            // The transaction must be attached to the command, because ADO.NET refuses to run a
            // command on a connection with a pending local transaction unless the command carries
            // that transaction.
            SqlCommand sqlComando = new SqlCommand(querySQL, conexionSQL, transaccion);

            if (parametros != null)
            {
                foreach (KeyValuePair<String, Object> par in parametros)
                {
                    SqlParameter parametro = new SqlParameter(par.Key, par.Value);
                    sqlComando.Parameters.Add(parametro);
                }
            }

            DataTable tablaResultados = new DataTable();

            try
            {
                // There is no Open or Close here. The caller owns conexionSQL: it must already be
                // open with transaccion begun, and it stays open afterwards so further commands
                // can join the same transaction.
                tablaResultados.Load(sqlComando.ExecuteReader());
            }
            catch (SqlException Ex)
            {
                // Nothing is rolled back here; commit or rollback after a failure is left to the
                // caller.
                throw new Exception(Ex.Message);
            }

            return tablaResultados;
        }

        /// <summary>
        /// Metodo encargado de ejecutar un Stored Procedure que devuelve un set de datos
        /// Ejemplo:
        ///           Imaginemos que existe el SP siguiente
        /// 
        /// 
        ///        CREATE PROCEDURE dbo.GetEmployeeByID 
        ///            @Employee_ID int
        ///        AS
        ///            SELECT *
        ///             FROM Employee
        ///             WHERE Employee_ID = @employeeid
        ///             ORDER BY LastName;
        ///             
        ///   Y queremos ejecutarlo obteniendo los datos de Employee segun un ID.
        ///   de la siguiente manera.
        ///   
        ///   Dictionary<String,Object> parametros = new Dictionary<String,Object>();
        ///   parametros.Add("@Employee_ID",1002);
        ///   AccesoSQL.EjecutarSP("GetEmployeeByID",parametros);
        /// </summary>
        /// <param name="comandoSQL">Nombre del Procedimiento Almacenado</param>
        /// <param name="parametros">
        /// Diccionario de Objectos, que contiene una llave que es el nombre del parametro. 
        /// El valor viene siendo el Objeto en si.
        /// </param>
        /// <returns></returns>
        public static DataTable EjecutarSP(String comandoSQL, Dictionary<String, Object> parametros)
        {
            String strConexion = ConfigurationManager.ConnectionStrings["GarbetraSISDBEntities"].ConnectionString;
            EntityConnection strEntity = new EntityConnection(strConexion);
            SqlConnection sqlConexion = new SqlConnection(strEntity.StoreConnection.ConnectionString);
            SqlCommand sqlComando = new SqlCommand(comandoSQL, sqlConexion);
            // With StoredProcedure, comandoSQL is only the procedure name, and parameters bind by
            // name, so dictionary keys must match the procedure's parameter names.
            sqlComando.CommandType = CommandType.StoredProcedure;
            
            if (parametros != null)
            {
                foreach (KeyValuePair<String, Object> par in parametros)
                {
                    SqlParameter parametro = new SqlParameter(par.Key, par.Value);
                    sqlComando.Parameters.Add(parametro);
                }
            }

            DataTable tablaResultados = new DataTable();

            try
            {
                sqlConexion.Open();
                tablaResultados.Load(sqlComando.ExecuteReader());
            }
            catch (SqlException Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
                sqlConexion.Close();
            }

            return tablaResultados;
        }

        /// <summary>
        /// Sobrecarga para ejecutar un procedimiento almacenado pero con parametros
        /// </summary>
        /// <param name="comandoSQL">Nombre del Procedimiento Almacenado</param>
        /// <param name="parametros">Parametros que necesita el Procedimiento</param>
        /// <returns></returns>
        public static DataTable EjecutarSP(String comandoSQL, Dictionary<String, Object> parametros, String conexionDataBase)
        {
            // Same as the query overload with a string connection: a plain ADO.NET connection
            // string is used directly.
            SqlConnection sqlConexion = new SqlConnection(conexionDataBase);
            SqlCommand sqlComando = new SqlCommand(comandoSQL, sqlConexion);
            sqlComando.CommandType = CommandType.StoredProcedure;

            if (parametros != null)
            {
                foreach (KeyValuePair<String, Object> par in parametros)
                {
                    SqlParameter parametro = new SqlParameter(par.Key, par.Value);
                    sqlComando.Parameters.Add(parametro);
                }
            }

            DataTable tablaResultados = new DataTable();

            try
            {
                sqlConexion.Open();
                tablaResultados.Load(sqlComando.ExecuteReader());
            }
            catch (SqlException Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
                sqlConexion.Close();
            }

            return tablaResultados;
        }

        /// <summary>
        /// Sobrecarga para ejecutar un procedimiento almacenado pero con parametros
        /// </summary>
        /// <param name="comandoSQL">Nombre del Procedimiento Almacenado</param>
        /// <param name="parametros">Parametros que necesita el Procedimiento</param>
        /// <param name="conexionSQL">Inicia la transaccion primero con la conexion</param>
        /// <param name="transaccion">Transaccion iniciada</param>
        /// <returns></returns>
        public static DataTable EjecutarSP(String comandoSQL, Dictionary<String, Object> parametros, SqlConnection conexionSQL, SqlTransaction transaccion)
        {
            // As in the transactional query overload, the command is enlisted in the caller's
            // transaction, and the connection is neither opened nor closed here.
            SqlCommand sqlComando = new SqlCommand(comandoSQL, conexionSQL, transaccion);

            sqlComando.CommandType = CommandType.StoredProcedure;

            if (parametros != null)
            {
                foreach (KeyValuePair<String, Object> par in parametros)
                {
                    SqlParameter parametro = new SqlParameter(par.Key, par.Value);
                    sqlComando.Parameters.Add(parametro);
                }
            }

            DataTable tablaResultados = new DataTable();

            try
            {
                tablaResultados.Load(sqlComando.ExecuteReader());
            }
            catch (SqlException Ex)
            {
                throw new Exception(Ex.Message);
            }

            return tablaResultados;
        }

        /// <summary>
        /// Runs a licence stored procedure and returns its rows, reporting up to three output
        /// values through the ref arguments. An argument whose output parameter is not declared
        /// keeps the value the caller passed in.
        /// </summary>
        public static DataTable EjecutarSPObtenerLicencia(string comandoSQL, Dictionary<String, Object> parametros, ref bool licenciaValida, ref string mensaje, ref bool licenciaDemo)
        {
            String strConexion = ConfigurationManager.ConnectionStrings["GarbetraSISDBEntities"].ConnectionString;
            EntityConnection strEntity = new EntityConnection(strConexion);
            SqlConnection sqlConexion = new SqlConnection(strEntity.StoreConnection.ConnectionString);
            SqlCommand sqlComando = new SqlCommand(comandoSQL, sqlConexion);
            sqlComando.CommandType = CommandType.StoredProcedure;

            if (parametros != null)
            {
                foreach (KeyValuePair<String, Object> par in parametros)
                {
                    SqlParameter parametro = new SqlParameter(par.Key, par.Value);
                    // An entry whose value is the text "OUTPUT" marks an output parameter, in any
                    // case and ignoring surrounding spaces; for example, {"@pMensajeDevolver",
                    // "output"} becomes an output. A null value in any entry throws
                    // NullReferenceException at this check.
                    if (par.Value.ToString().Trim().ToUpper() == "OUTPUT")
                    {
                        parametro.Direction = ParameterDirection.Output;
                        // Size sets the room for the value that comes back, here 500.
                        parametro.Size = 500;
                    }
                    sqlComando.Parameters.Add(parametro);
                }
            }

            DataTable tablaResultados = new DataTable();

            try
            {
                sqlConexion.Open();
                // Output values arrive only after all result rows have been read, so they are
                // taken from the parameters after Load has read the reader through.
                tablaResultados.Load(sqlComando.ExecuteReader());

                foreach (SqlParameter par in sqlComando.Parameters) 
                {
                    if (par.Direction == ParameterDirection.Output)
                    {
                        switch (par.ParameterName)
                        {
                            // Any nonzero code counts as valid: 1 or -1 gives true, and 0 gives
                            // false. A DBNull output makes Convert.ToInt32 throw
                            // InvalidCastException, which the SqlException handler below does not
                            // catch, although finally still closes the connection.
                            case "@pLicenciaValida":
                                int codigo = Convert.ToInt32(par.Value);
                                if (codigo == 0)
                                    licenciaValida = false;
                                else
                                    licenciaValida = true;
                                break;
                            // Same rule as the validity code: 0 means not demo, and any other
                            // number means demo.
                            case "@pLicenciaDemo":
                                int codigoDemo = Convert.ToInt32(par.Value);
                                if (codigoDemo == 0)
                                    licenciaDemo = false;
                                else
                                    licenciaDemo = true;
                                break;
                            // A DBNull output gives an empty string here, because DBNull.ToString
                            // returns an empty string.
                            case "@pMensajeDevolver":
                                mensaje = par.Value.ToString();
                                break;
                            // Output parameters with any other name are ignored, and their values
                            // are not returned.
                            default:
                                break;
                        }

                    }    
                }

            }
            catch (SqlException Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
                sqlConexion.Close();
            }

            return tablaResultados;
        }
    }
}
