namespace Garbetra.SIS.ReglasNegocio.Model
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Data;

	/// <summary>
	/// Row of the AdjuntoLicencia table as shown on screen, plus an Eliminar flag that tells
	/// actualizar to delete the stored row instead of saving it.
	/// </summary>
	public class AdjuntosLicenciaModel
	{
		public AdjuntosLicenciaModel() { }

		/// <summary>
		/// Obtiene o establece la propiedad Eliminar
		/// </summary>
		[DisplayName("Eliminar")]
		public bool Eliminar { get; set; }

		/// <summary>
		/// Obtiene o establece el IdLicencia
		/// </summary>
		[DisplayName("Id Licencia")]
		public Guid IdLicencia { get; set; }
		/// <summary>
		/// Obtiene o establece el IdAdjuntoLicencia
		/// </summary>
		[DisplayName("Id Adjunto Licencia")]
		public Guid IdAdjuntoLicencia { get; set; }
		/// <summary>
		/// Obtiene o establece el Archivo
		/// </summary>
		[DisplayName("Archivo")]
		public byte[] Archivo { get; set; }
		/// <summary>
		/// Obtiene o establece el NombreArchivo
		/// </summary>
		[DisplayName("Nombre Archivo")]
		public string NombreArchivo { get; set; }
		/// <summary>
		/// Obtiene o establece la propiedad Detalle
		/// </summary>
		[DisplayName("Detalle")]
		public string Detalle { get; set; }
		/// <summary>
		/// Obtiene o establece el IdCondicionLicencia
		/// </summary>
		[DisplayName("IdCondicionLicencia")]
		public Guid IdCondicionLicencia { get; set; }

		
		/// <summary>
		/// Método que consulta el primer adjunto de una licencia
		/// </summary>
		/// <param name="IdLicencia">id de la licencia</param>
		/// <returns></returns>
		public static AdjuntosLicenciaModel Consultar(Guid IdLicencia)
		{
			// Stays null when the licence has no attachment. The query has no ordering, so with
			// several attachments the database picks which one comes back.
			AdjuntosLicenciaModel ListadoAdjuntosLicencia = null;
			try
			{
				//Crear la conexión con la base de datos GarbetraEnterprise
                var ofiEntities = new GarbetraSISDBEntities();

				//Realizar la consulta del adjunto que cumple la condición
				ListadoAdjuntosLicencia = (from registro in ofiEntities.AdjuntoLicencias
									 where registro.idLicencia == IdLicencia
									 select new AdjuntosLicenciaModel()
									 {
                                         // Eliminar has no column. Loaded records start unmarked,
                                         // so actualizar keeps them unless the screen sets the
                                         // flag.
                                         Eliminar=false,
                                         IdLicencia = registro.idLicencia,
                                         IdAdjuntoLicencia = registro.idAdjuntoLicencia,
                                         Archivo = registro.Archivo,
                                         NombreArchivo = registro.NombreArchivo,
                                         Detalle = registro.Detalle,
                                         IdCondicionLicencia = (Guid)registro.idCondicionLicencia
									 }).FirstOrDefault();
			}
			catch (Exception ex)
			{
				// The full exception text, with its stack, goes only to this trace file. Callers
				// get a new Exception that carries just the message.
				Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de AdjuntosLicenciaModel " + ex.ToString(), @"C:\Meldanex\GarbetraEnterprise\LogGarbetraSIS", @"LogRNSeguimientoGarbetraSIS.txt");
				throw new Exception(ex.Message);
			}
			return ListadoAdjuntosLicencia;
		}

        /// <summary>
        /// Método que consultar el archivo adjunto
        /// </summary>
        /// <param name="IdAdjunto">id del adjunto</param>
        /// <returns></returns>
        public static AdjuntosLicenciaModel Consulta_Archivo(Guid IdAdjunto)
        {
            // Null when no attachment has this id.
            AdjuntosLicenciaModel ListadoAdjuntosLicencia = null;
            try
            {
                //Crear la conexión con la base de datos GarbetraEnterprise
                var ofiEntities = new GarbetraSISDBEntities();

                //Realizar la consulta del adjunto que cumple la condición
                ListadoAdjuntosLicencia = (from registro in ofiEntities.AdjuntoLicencias
                                           where registro.idAdjuntoLicencia == IdAdjunto
                                           select new AdjuntosLicenciaModel()
                                           {
                                               Eliminar = false,
                                               IdLicencia = registro.idLicencia,
                                               IdAdjuntoLicencia = registro.idAdjuntoLicencia,
                                               Archivo = registro.Archivo,
                                               NombreArchivo = registro.NombreArchivo,
                                               Detalle = registro.Detalle,
                                               IdCondicionLicencia = (Guid)registro.idCondicionLicencia
                                           }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de AdjuntosLicenciaModel " + ex.ToString(), @"C:\Meldanex\GarbetraEnterprise\LogGarbetraSIS", @"LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return ListadoAdjuntosLicencia;
        }

		/// <summary>
		/// Método que consulta adjunto por licencia
		/// </summary>
		/// <param name="IdLicencia">id de la licencia</param>
		public static DataTable ConsultarXLicencia(Guid IdLicencia)
		{
			// The inner join leaves out attachments whose idCondicionLicencia has no
			// CondicionLicencia row. Each row also carries that condition's TipoMovimiento.
			string sqlQuery = "Select idAdjuntoLicencia, A.idLicencia, Archivo, "+
				"NombreArchivo, Detalle, A.idCondicionLicencia, B.TipoMovimiento "+
				"from Adjuntolicencia A "+
				"inner join CondicionLicencia B on A.idCondicionLicencia = B.idCondicionLicencia "+
			"where A.idLicencia = @IdLicencia";
			Dictionary<string, object> parametros = new Dictionary<string, object>();
			// The id is bound as a parameter instead of being concatenated into the SQL text.
			parametros.Add("@IdLicencia", IdLicencia);

			//Ejecutar la sentencia SQL
			DataTable dtResultado = AccesoSQL.EjecutarQuery(sqlQuery, parametros);

			return dtResultado;
			
		}
        
        /// <summary>
        /// Método que consulta adjunto por Cliente
        /// </summary>
        /// <param name="IdCliente">id del cliente</param>
        public static DataTable ConsultarXCliente(Guid IdCliente)
        {
            // Goes from attachment to licence to client. Licencia.idCliente is matched against
            // RegistroCliente.idRegistroCliente.
            string sqlQuery = "Select idAdjuntoLicencia, A.idLicencia, Archivo, "+
				"NombreArchivo, Detalle, A.idCondicionLicencia, B.TipoMovimiento "+
				"from Adjuntolicencia A "+
				"inner join CondicionLicencia B on A.idCondicionLicencia = B.idCondicionLicencia "+
                "inner join Licencia C on C.idLicencia = A.idLicencia "+
                "inner join RegistroCliente D on D.idRegistroCliente = C.idCliente "+
                "where D.idRegistroCliente = @IdCliente";
			Dictionary<string, object> parametros = new Dictionary<string, object>();
			parametros.Add("@IdCliente", IdCliente);

			//Ejecutar la sentencia SQL
			DataTable dtResultado = AccesoSQL.EjecutarQuery(sqlQuery, parametros);

			return dtResultado;
			
		}

        /// <summary>
        /// Método que consulta campo archivo
        /// </summary>
        /// <param name="Nombre">nombre del archivo</param>
        public static DataTable ConsultarArchivo(string Nombre)
        {
            // The name is not a key. Repeated names give several rows, and an unknown name gives
            // an empty table.
            string sqlQuery = "Select Archivo from Adjuntolicencia where NombreArchivo=@Nombre";
			Dictionary<string, object> parametros = new Dictionary<string, object>();
			parametros.Add("@Nombre", Nombre);

			//Ejecutar la sentencia SQL
			DataTable dtResultado = AccesoSQL.EjecutarQuery(sqlQuery, parametros);

			return dtResultado;
			
		}

		/// <summary>
		/// Realiza la actualización de la colección de la entidad
		/// </summary>
		/// <param name="datosAdjuntos">Listado de adjuntos a actualizar</param>
		public static void actualizar(BindingList<AdjuntosLicenciaModel> datosAdjuntos)
		{
			try
			{
                // One context for the whole list. Every delete, edit and insert is only tracked
                // until SaveChanges runs after the loop, so an exception inside the loop writes
                // nothing.
                GarbetraSISDBEntities dataContext = new GarbetraSISDBEntities();

				//Recorrer los adjuntos que vienen de la pantalla
				foreach (AdjuntosLicenciaModel itemAdjuntos in datosAdjuntos)
				{
					if (!String.IsNullOrEmpty(itemAdjuntos.IdAdjuntoLicencia.ToString()))
					{
						//buscar el registo en la entidad modelo de datos que se creo con Entityframework
						AdjuntoLicencia Adjuntolicencia =
						  dataContext.AdjuntoLicencias.FirstOrDefault(c => c.idAdjuntoLicencia == itemAdjuntos.IdAdjuntoLicencia);

						// A stored row is deleted or overwritten. A missing row is inserted unless
						// it is marked for deletion, and a marked item with no stored row is
						// ignored.
						if (Adjuntolicencia != null)
						{
							if (itemAdjuntos.Eliminar)
							{
								dataContext.AdjuntoLicencias.Remove(Adjuntolicencia);
							}
							else
							{
								// This reassigns the same id, because the lookup matched on it.
								Adjuntolicencia.idAdjuntoLicencia = itemAdjuntos.IdAdjuntoLicencia;
								Adjuntolicencia.idLicencia = itemAdjuntos.IdLicencia;
								Adjuntolicencia.NombreArchivo = itemAdjuntos.NombreArchivo;
								Adjuntolicencia.Archivo = itemAdjuntos.Archivo;
								Adjuntolicencia.Detalle = itemAdjuntos.Detalle;
								Adjuntolicencia.idCondicionLicencia = itemAdjuntos.IdCondicionLicencia;
							}
						}
						else
						{
							if (!itemAdjuntos.Eliminar)
							{
								// The new row keeps the id the caller supplied, so the screen must
								// give each new attachment its own id.
								AdjuntoLicencia Adjuntolicenciaeliminar = new AdjuntoLicencia();
								Adjuntolicenciaeliminar.idAdjuntoLicencia = itemAdjuntos.IdAdjuntoLicencia;
								Adjuntolicenciaeliminar.idLicencia = itemAdjuntos.IdLicencia;
								Adjuntolicenciaeliminar.Archivo = itemAdjuntos.Archivo;
								Adjuntolicenciaeliminar.NombreArchivo = itemAdjuntos.NombreArchivo;
								Adjuntolicenciaeliminar.Detalle = itemAdjuntos.Detalle;
								Adjuntolicenciaeliminar.idCondicionLicencia = itemAdjuntos.IdCondicionLicencia;
								dataContext.AdjuntoLicencias.Add(Adjuntolicenciaeliminar);
							}
						}
					}
				}
				// Removals, edits and inserts from the whole list are sent together here.
				dataContext.SaveChanges();

			}
			catch (Exception ex)
			{
				// A failure in the loop or in SaveChanges is logged and rethrown with only its
				// message.
				Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de LicenciaModel " + ex.ToString(), @"C:\Meldanex\GarbetraEnterprise\LogGarbetraSIS", @"LogRNSeguimientoGarbetraSIS.txt");
				throw new Exception(ex.Message);
			}
		}
	}
}
