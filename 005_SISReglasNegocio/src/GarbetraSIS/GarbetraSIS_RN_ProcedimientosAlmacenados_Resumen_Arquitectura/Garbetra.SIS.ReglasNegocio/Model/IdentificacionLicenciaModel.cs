using System;
using System.Linq;
using System.ComponentModel;
using System.Data;
using System.Collections.Generic;


namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// Identification record of a license: its code, public IP, and approval or rejection data.
    /// Some property names differ from the entity's columns: IdIdentificacion maps to
    /// idIdentificacionLicencia, IPPublica to IPConecto and IdUsuarioQuienAprueba to
    /// IdUsuarioAprueba.
    /// </summary>
    public class IdentificacionLicenciaModel
    {
        public IdentificacionLicenciaModel()
        {

        }

        [DisplayName("Id Identificacion")]
        public Guid IdIdentificacion { get; set; }

        [DisplayName("Id Licencia ")]
        public Guid IdLicencia { get; set; }

        [DisplayName("Codigo de Identificacion")]
        public string CodigoIdentificacion { get; set; }

        [DisplayName("IP Publica")]
        public string IPPublica { get; set; }

        [DisplayName("Aprobado")]
        public Boolean Aprobado { get; set; }

        /// <summary>
        /// Nullable, so a record can exist with no approving user.
        /// </summary>
        [DisplayName("Id Usuario aprueba  ")]
        public Guid? IdUsuarioQuienAprueba { get; set; }

        [DisplayName("Activo")]
        public Boolean Activo { get; set; }

        [DisplayName("Fecha Aprobacion")]
        public DateTime? FechaAprobacion { get; set; }

        [DisplayName("Motivo Aprobacion")]
        public String MotivoAprobacion { get; set; }

        [DisplayName("Fecha Registro")]
        public DateTime? FechaRegistro { get; set; }

        [DisplayName("Fecha Rechazo")]
        public DateTime? FechaRechazo { get; set; }

        [DisplayName("Motivo Rechazo")]
        public String MotivoRechazo { get; set; }

        /// <summary>
        /// Metodo encargado de consultar una identificacion de licencia
        /// </summary>
        /// <param name="Id">Codigo identificador de la identificacion de licencia a consultar</param>
        /// <returns>instancia de la clase IdentificacionLicenciaModel</returns>        
        public static IdentificacionLicenciaModel Consultar(Guid Id)
        {
            // Returns null when no record has this id.
            IdentificacionLicenciaModel resultado = null;
            GarbetraSISDBEntities entidadDatos;

            try
            {
                // Se abre el contexto de la base de datos
                entidadDatos = new GarbetraSISDBEntities();
                // Busqueda del dato en la base de datos
                resultado = entidadDatos.IdentificacionLicencias.Where(c => c.idIdentificacionLicencia == Id)
                      .Select(Registro => new IdentificacionLicenciaModel
                      {
                          IdIdentificacion = Registro.idIdentificacionLicencia,
                          IdLicencia = Registro.idLicencia,
                          CodigoIdentificacion = Registro.CodigoIdentificacion,
                          IPPublica = Registro.IPConecto,
                          Aprobado = Registro.Aprobado,
                          IdUsuarioQuienAprueba = Registro.IdUsuarioAprueba,
                          Activo = Registro.Activo,
                          FechaAprobacion = Registro.FechaAprobacion,
                          FechaRegistro = Registro.FechaRegistro,
                          MotivoAprobacion = Registro.MotivoAprobacion,
                          FechaRechazo = Registro.FechaRechazo,
                          MotivoRechazo = Registro.MotivoRechazo
                      }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Only the message is passed on; callers lose the original type, stack trace and
                // inner exception.
                throw new Exception(ex.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Returns every column as stored, so column names follow the database
        /// (idIdentificacionLicencia, IPConecto, IdUsuarioAprueba) and not this model's property
        /// names. The license id is sent as a parameter, not written into the SQL text. There is no
        /// try/catch, so failures reach the caller unwrapped and are not written to the tracking
        /// log.
        /// </summary>
        public static DataTable ConsultarXLicencia(Guid IdLicencia)
        {
            //Defino la consulta sql
            string consultaSql = "select * from IdentificacionLicencia where idLicencia = @IdLicencia";
            //Creo la lista de parametros que espera para esta consulta
            Dictionary<string, object> parametros = new Dictionary<string, object>();
            //Le asigno al parametro @IdLicencia el valor contenido en IdLicencia
            parametros.Add("@IdLicencia", IdLicencia);
            // Se invoca la consulta configurada
            DataTable TablaIdentificacionLicencia = AccesoSQL.EjecutarQuery(consultaSql,parametros);
            return TablaIdentificacionLicencia;
        }

        /// <summary>
        /// Metodo encargado de actualizar un Identificacion de licencias
        /// </summary>
        /// <param name="datosActualizar">
        /// Coleccion de datos del tipo Identificacion de licencia
        /// </param>
        public static void Actualizar(BindingList<IdentificacionLicenciaModel> datosActualizar)
        {
            // Insert or update only. This model has no Eliminar flag, so records are never deleted
            // here. Everything is committed by one SaveChanges, so if one row fails, none are
            // saved.
            try
            {
                // Se abre el contexto de la base de datos
                GarbetraSISDBEntities entidadDatos = new GarbetraSISDBEntities();

                // Se recorre la lista de todas las Identificaciones de licencias y se realizan las operaciones de insertar y modificar a traves del entity
                foreach (IdentificacionLicenciaModel itemActualizar in datosActualizar)
                {
                    // se define un objeto de la clase entidad
                    if (!string.IsNullOrEmpty(itemActualizar.IdIdentificacion.ToString()))
                    {
                        // Looked up in the database, not among entities added earlier in this
                        // loop. Two new items with the same IdIdentificacion are both added, and
                        // SaveChanges fails.
                        IdentificacionLicencia itemIdentificacionLicencia = entidadDatos.IdentificacionLicencias.FirstOrDefault(c => c.idIdentificacionLicencia == itemActualizar.IdIdentificacion);

                        // Si el dato existe se hace un update a los datos en la base de datos
                        // de lo contrario se inserta en la base de datos
                        if (itemIdentificacionLicencia != null)
                        {                           
                            // Every column is overwritten from the item, including null dates and
                            // reasons. The caller must send the full record, because any value
                            // left empty clears what is stored.
                            itemIdentificacionLicencia.idIdentificacionLicencia = itemActualizar.IdIdentificacion;
                            itemIdentificacionLicencia.idLicencia = itemActualizar.IdLicencia;
                            itemIdentificacionLicencia.CodigoIdentificacion = itemActualizar.CodigoIdentificacion;
                            itemIdentificacionLicencia.IPConecto = itemActualizar.IPPublica;
                            itemIdentificacionLicencia.Aprobado = itemActualizar.Aprobado;
                            itemIdentificacionLicencia.IdUsuarioAprueba = itemActualizar.IdUsuarioQuienAprueba;
                            itemIdentificacionLicencia.Activo = itemActualizar.Activo;
                            itemIdentificacionLicencia.FechaAprobacion = itemActualizar.FechaAprobacion;
                            itemIdentificacionLicencia.FechaRegistro = itemActualizar.FechaRegistro ;
                            itemIdentificacionLicencia.MotivoAprobacion = itemActualizar.MotivoAprobacion;
                            itemIdentificacionLicencia.FechaRechazo = itemActualizar.FechaRechazo;
                            itemIdentificacionLicencia.MotivoRechazo = itemActualizar.MotivoRechazo;
                        }
                        else
                        {
                            // Se actualiza la entidad Identificacion Licencia
                            IdentificacionLicencia _dbrow = new IdentificacionLicencia();

                            // The key comes from the caller and is not generated here.
                            _dbrow.idIdentificacionLicencia = itemActualizar.IdIdentificacion;
                            _dbrow.idLicencia = itemActualizar.IdLicencia;
                            _dbrow.CodigoIdentificacion = itemActualizar.CodigoIdentificacion;
                            _dbrow.IPConecto = itemActualizar.IPPublica;
                            _dbrow.Aprobado = itemActualizar.Aprobado;
                            _dbrow.IdUsuarioAprueba = itemActualizar.IdUsuarioQuienAprueba;
                            _dbrow.Activo = itemActualizar.Activo;
                            _dbrow.FechaAprobacion = itemActualizar.FechaAprobacion;
                            _dbrow.MotivoAprobacion = itemActualizar.MotivoAprobacion;
                            _dbrow.FechaRegistro = itemActualizar.FechaRegistro;
                            _dbrow.FechaRechazo = itemActualizar.FechaRechazo;
                            _dbrow.MotivoRechazo = itemActualizar.MotivoRechazo;

                            entidadDatos.IdentificacionLicencias.Add(_dbrow);
                        }
                    }
                }

                // Se aplican los cambios realizados al modelo de datos.
                entidadDatos.SaveChanges();
            }
            catch (Exception ex)
            {
                // The full exception text goes to the tracking log before the rethrow. If writing
                // the log throws, that exception surfaces instead of the original one.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de Identificacion Licencia Model " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
        }
    }
}
