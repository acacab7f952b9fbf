/*
 * Holds one client log record and saves a batch of them to SQL Server. GuardarRegistroBitacora
 * first checks that each record's IDAnterior points to the ID of the record before it. It then
 * opens a connection from the GarbetraSISDBEntities connection string and, in one transaction,
 * writes a single header row under a new Guid, followed by one detail row per record under that
 * same Guid. Progress and errors are written to a tracking log file through Utilidades. A broken
 * chain does not stop the save; it only becomes the error description stored with the header.
 */
using System;
using System.Collections.Generic;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// One log entry as sent by a client; ID and IDAnterior link the entries of a batch into a
    /// chain that the save method checks.
    /// </summary>
    public class RegistroBitacora
    {
        public RegistroBitacora()
        {
        }

        /// <summary>
        /// Identificador bitacora
        /// </summary>
        public Int32 ID { get; set; }

        /// <summary>
        /// Id bitacora anterior
        /// </summary>
        public Int32 IDAnterior { get; set; }

        /// <summary>
        /// Base de datos
        /// </summary>
        public string Empresa { get; set; }

        /// <summary>
        /// Fecha que se genero el registro de la bitacora
        /// </summary>
        public DateTime Fecha { get; set; }

        /// <summary>
        /// Nombre del modulo que se envia para la bitacora
        /// </summary>
        public string Modulo { get; set; }

        /// <summary>
        /// Nit del cliente
        /// </summary>
        public string Nit { get; set; }
        
        /// <summary>
        /// Nombre del cliente
        /// </summary>
        public string Cliente { get; set; }

        /// <summary>
        /// Codigo del ususario que genero la bitacora
        /// </summary>
        public string Usuario { get; set; }
        
        /// <summary>
        /// Nombre de usuario
        /// </summary>
        public string NombreUsuario { get; set; }

        /// <summary>
        /// Versiones de aplicacion actual
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Nombre del equipo en donde se realizo la bitacora
        /// </summary>
        public string Equipo { get; set; }
        
        /// <summary>
        /// Codigo de la advertencia
        /// </summary>
        public string CodigoMensajeAlerta { get; set; }
        
        /// <summary>
        /// Mensaje local de la alerta
        /// </summary>
        public string MensajeLocalAlerta { get; set; }

        /// <summary>
        /// Tipo alerta
        /// </summary>
        public Int32 TipoBitacora { get; set; }

        /// <summary>
        /// Registra el codigo de la llave que se registro en la maquina del cliente
        /// </summary>
        public String IdLicencia { get; set; }

        #region Metodos

        /// <summary>
        /// Saves the whole list in one transaction and returns an empty string on success. Any
        /// failure is logged and rethrown as a new Exception carrying only the original message, so
        /// callers never receive the text placed in mensajeError.
        /// </summary>
        public static string GuardarRegistroBitacora(List<RegistroBitacora> listadoBitacora)
        {
            string mensajeError = "";
            try
            {
                Utilidades.EscribirArchivoSERVERSeguimiento("Comienza guardado de bitacora ", "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);
                // An empty list writes nothing to the database; only the start message is logged
                // and an empty string is returned.
                if (listadoBitacora.Count > 0)
                {
                    // indexVal is the position of the previous record during the loop. Starting at
                    // -1 skips the check for the first record, so its IDAnterior is never
                    // compared.
                    int indexVal = -1;
                    bool correcionIndices = true;

                    foreach (var bitacora in listadoBitacora)
                    {
                        if (indexVal > -1)
                        {
                            // Example: IDs 10, 11, 12 with IDAnterior 0, 10, 11 pass. If the third
                            // had IDAnterior 9, the loop would stop there and the batch would be
                            // flagged.
                            if (bitacora.IDAnterior != listadoBitacora[indexVal].ID)
                            {
                                correcionIndices = false;
                                break;
                            }
                        }

                        indexVal++;
                    }

                    string descripcionMensajeError = string.Empty;

                    // The flag only sets the description passed to the header procedure; saving
                    // continues either way.
                    if (correcionIndices == false)
                    {
                        descripcionMensajeError = "El archivo de Bitacora enviado por el cliente  tiene incosistencias en los registros.";
                    }

                    //Enviar el nit de la primera bitacora, dado que todas deben tener el mismo nit
                    var nitVal = listadoBitacora[0].Nit.Split('-');
                    // Only the text before the first hyphen of the first record's Nit goes to the
                    // header, so "900123456-7" gives "900123456". A Nit without a hyphen is sent
                    // whole.
                    var nitEnvio = nitVal[0];

                    string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["GarbetraSISDBEntities"].ConnectionString;
                    System.Data.EntityClient.EntityConnection ec = new System.Data.EntityClient.EntityConnection(connectionString);
                    // The entity connection string is used only to extract its underlying store
                    // connection string, so the stored procedures run over a plain SqlConnection.
                    System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(ec.StoreConnection.ConnectionString);
                    conn.Open();
                    // The header and every detail call share this ReadUncommitted transaction, so
                    // nothing is kept unless every procedure succeeds.
                    System.Data.SqlClient.SqlTransaction transaccionSQL = conn.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
                    Utilidades.EscribirArchivoSERVERSeguimiento("Comienza transaccion proceso de actualizar bitacora. ", "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);

                    try
                    {
                        // A new Guid per call identifies this batch; the header and every detail
                        // row receive it, which ties them together.
                        Guid idBitacora = Guid.NewGuid();
                        Dictionary<string, Object> inParams = new Dictionary<string, object>();
                        inParams.Add("@pidRegistroBitacora", idBitacora);
                        inParams.Add("@pNitCliente", nitEnvio);
                        inParams.Add("@pMensajeError", descripcionMensajeError);
                        string spName = "spGarbetraSIS_ActualizarBitacoraEncabezado";
                        System.Data.DataTable dtInfoBitacora = AccesoSQL.EjecutarSP(spName, inParams, conn, transaccionSQL);
                        Utilidades.EscribirArchivoSERVERSeguimiento("Actualizo encabezado Bitacora Nit: " + nitEnvio, "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);

                        foreach (var bitac in listadoBitacora)
                        {
                            Dictionary<string, Object> inParamsItem = new Dictionary<string, object>();
                            inParamsItem.Add("@pIdRegistroBitacora", idBitacora);
                            inParamsItem.Add("@pFecha", bitac.Fecha);
                            inParamsItem.Add("@pNitClienteLocal", bitac.Nit);
                            inParamsItem.Add("@pNombreCliente", bitac.Cliente);
                            inParamsItem.Add("@pBaseDatosLocal", bitac.Empresa);
                            inParamsItem.Add("@pCodigoUsuario", bitac.Usuario);
                            inParamsItem.Add("@pNombreUsuario", bitac.NombreUsuario);
                            inParamsItem.Add("@pModulo", bitac.Modulo);
                            inParamsItem.Add("@pNombreEquipo", bitac.Equipo);
                            // The client's own ID and IDAnterior are stored on each row, keeping
                            // the chain that was checked above.
                            inParamsItem.Add("@pidBitacoraRenting", bitac.ID);
                            inParamsItem.Add("@pidBitacoraRentingAnterior", bitac.IDAnterior);
                            inParamsItem.Add("@pVersionERP", bitac.Version);
                            inParamsItem.Add("@pCodigoMensaje", bitac.CodigoMensajeAlerta);

                            // A null local message or license id is sent as DBNull so the
                            // parameter is still supplied; the other string fields are passed as
                            // they are.
                            if (bitac.MensajeLocalAlerta != null)
                            {
                                inParamsItem.Add("@pMensajeLocal", bitac.MensajeLocalAlerta);
                            }
                            else
                            {
                                inParamsItem.Add("@pMensajeLocal", System.DBNull.Value);
                            }

                            inParamsItem.Add("@pTipoBitacora", bitac.TipoBitacora);
                            if (bitac.IdLicencia != null)
                            {
                                inParamsItem.Add("@pIdLicencia", bitac.IdLicencia);
                            }
                            else
                            {
                                inParamsItem.Add("@pIdLicencia", System.DBNull.Value);
                            }

                            spName = "spGarbetraSIS_ActualizarBitacoraDetalle";

                            System.Data.DataTable dtInfoBitacoraItem = AccesoSQL.EjecutarSP(spName, inParamsItem, conn, transaccionSQL);
                        }

                        // The commit is reached only after every detail row has been written.
                        transaccionSQL.Commit();
                        Utilidades.EscribirArchivoSERVERSeguimiento("Actualizo correctamente documento bitacora: " + idBitacora.ToString() + " Nit " + nitEnvio, "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);
                    }
                    catch (Exception ex)
                    {
                        // The rollback undoes the header and any detail rows already written. The
                        // rethrown exception then passes through the finally block, which closes
                        // the connection, before the outer catch logs it a second time.
                        transaccionSQL.Rollback();
                        Utilidades.EscribirArchivoSERVERSeguimiento("Genero error metodo Actualizar Bitacora: " + ex.ToString(), "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);
                        mensajeError = "Genero error metodo Actualizar Bitacora: " + ex.ToString();
                        throw new Exception(ex.Message);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSERVERSeguimiento("Genero error metodo GuardarRegistroBitacora " + ex.ToString(), "C:\\Meldanex\\GarbetraEnterprise\\LogGarbetraSIS", "LogSEVERSeguimientoGarbetraSIS.txt", true);
                mensajeError = "Genero error metodo GuardarRegistroBitacora " + ex.ToString();
                // Only the message is kept in the new exception, so the full exception text
                // reaches the log file and not the caller.
                throw new Exception(ex.Message);
            }
            return mensajeError;
        }

        #endregion
    }
}
