/*
 * Maps rows of the ModuloLicencia table to a flat model so module licences can be read, written
 * and listed. The two Consultar overloads open a short-lived Entity Framework context and project
 * the first matching row into a new model. On failure they log the error and rethrow it as a plain
 * Exception. Actualizar walks a BindingList and, for each item, removes, edits or inserts the
 * matching entity, with the Eliminar flag choosing deletion, and then calls SaveChanges once.
 * ConsultarXLicencia and ConsultarXCliente bypass Entity Framework and run parameterised SQL
 * through AccesoSQL.EjecutarQuery, returning a DataTable.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

#endregion

namespace Garbetra.SIS.ReglasNegocio.Model
{
	/// <summary>
	/// Clase ModuloLicenciaModel que contiene los datos de la tabla ModuloLicenciaModel, 
	/// se maneja el acceso a datos bajo la tecnica Entity Framework, 
	/// se utiliza consultas Linq que son más sencillas y amigables.
	/// </summary>
	public class ModuloLicenciaModel
	{
		#region CONSTRUCTORES
		#endregion

		#region PROPIEDADES
		/// <summary>
		/// Eliminar is not a table column. Both queries set it to false, and Actualizar treats true
		/// as a request to delete the stored row with the same IdModuloLicencia.
		/// </summary>
		[DisplayName("Eliminar")]
		public bool Eliminar { get; set; }

		/// <summary>
		/// IdModuloLicencia is the key that Consultar(string) and both Actualizar overloads use to
		/// find the stored row.
		/// </summary>
		[DisplayName("Id Modulo Licencia")]
		public Guid IdModuloLicencia { get; set; }
		
		[DisplayName("Id Condicion Licencia")]
		public Guid IdCondicionLicencia { get; set; }

        [DisplayName("Id Negociacion")]
        public Guid IdNegociacion { get; set; }

        [DisplayName("Id Modulo")]
		public Guid IdModulo { get; set; }

		[DisplayName("Activo")]
		public bool Activo { get; set; }

		[DisplayName("Id Licencia")]
		public Guid IdLicencia { get; set; }

		/// <summary>
		/// TotalUsuario is read from and written back to the NumeroUsuario column.
		/// </summary>
		[DisplayName("Numero Total Usuario")]
		public int TotalUsuario { get; set; }

		/// <summary>
		/// Valor is read from and written back to the ValorLicencia column.
		/// </summary>
		[DisplayName("Valor Licencia")]
		public decimal Valor { get; set; }

		[DisplayName("Id Usuario")]
		public Guid IdUsuario { get; set; }

		/// <summary>
		/// Neither Consultar overload nor either Actualizar reads or writes Modulo or CodigoModulo,
		/// so they stay null unless a caller sets them.
		/// </summary>
		[DisplayName("Modulo")]
		public string Modulo { get; set; }
        
        [DisplayName("Codigo Modulo")]
        public string CodigoModulo { get; set; }

		[DisplayName("Aprobado")]
		public bool Aprobado { get; set; }

        /// <summary>
        /// PorcentajeDescuento is read with a cast to decimal and is written back only by the
        /// single-argument Actualizar.
        /// </summary>
        [DisplayName("Porcentaje Descuento")]
        public decimal PorcentajeDescuento { get; set; }        
		#endregion

		#region MÉTODOS

		#region CONSULTAR

		/// <summary>
		/// Metodo para Consultar los Modulos Registrados en la Licencia
		/// </summary>
		/// <param name="idUsuario">Parámetro para consultar los modulos del usuario</param>
		public static ModuloLicenciaModel Consultar(Guid idUsuario)
		{
			ModuloLicenciaModel ModuloLicenciaModel = null;

			try
			{
				// The context is disposed when the using block ends, so the returned model is a
				// new object with no tie to it.
				using (var enitidadDatos = new GarbetraSISDBEntities())
				{
					// FirstOrDefault yields null when the user has no rows. If the user has
					// several rows, the query has no ordering, so which row comes back is not
					// fixed. idLicencia, IdNegociacion and PorcentajeDescuento are cast to
					// non-nullable types because the model has no way to carry a missing value for
					// them.
					ModuloLicenciaModel = (from Registro in enitidadDatos.ModuloLicencias
										   where Registro.idUsuario == idUsuario
                                    select new ModuloLicenciaModel
										   {
                                               // Eliminar starts false so that a model read here
                                               // and passed straight to Actualizar is updated
                                               // rather than deleted.
                                               Eliminar = false,
											   IdModuloLicencia = Registro.idModuloLicencia,
											   IdCondicionLicencia = Registro.idCondicionLicencia,
											   IdModulo = Registro.idModulo,
											   TotalUsuario = Registro.NumeroUsuario,
											   Valor = Registro.ValorLicencia,
											   IdUsuario = Registro.idUsuario,
											   IdLicencia = (Guid)Registro.idLicencia,
                                               Activo = Registro.Activo,                                               
                                               Aprobado = Registro.Aprobado,
                                               IdNegociacion = (Guid)Registro.IdNegociacion,
                                               PorcentajeDescuento = (decimal)Registro.PorcentajeDescuento                                               
											   }).FirstOrDefault();
				}
			}
			catch (Exception ex)
			{
				// The full exception text, stack trace included, is passed to
				// Utilidades.EscribirArchivoSeguimiento with a folder and a file name. The new
				// exception carries only the original message, so callers lose the original type
				// and stack trace.
				Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de ModuloLicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
				throw new Exception(ex.Message);
			}

			return ModuloLicenciaModel;
		}

		/// <summary>
		/// Metodo para Consultar los Modulos Registrados en la Licencia
		/// </summary>
		/// <param name="Id">Id del modulo de la licencia a consultar</param>
		public static ModuloLicenciaModel Consultar(string Id)
		{
            // The Guid is parsed before the try block, so a null or malformed string throws
            // straight from Guid.Parse and never reaches the logging handler.
            Guid IdModulo = Guid.Parse(Id);
			ModuloLicenciaModel ModuloLicenciaModel = null;

			try
			{
				using (var enitidadDatos = new GarbetraSISDBEntities())
				{
					// This is the same projection as Consultar(Guid), but it matches on
					// idModuloLicencia instead of on the user.
					ModuloLicenciaModel = (from Registro in enitidadDatos.ModuloLicencias
										   where Registro.idModuloLicencia == IdModulo
										   select new ModuloLicenciaModel
										   {
                                               Eliminar = false,
											   IdModuloLicencia = Registro.idModuloLicencia,
											   IdCondicionLicencia = Registro.idCondicionLicencia,
											   IdModulo = Registro.idModulo,
											   TotalUsuario = Registro.NumeroUsuario,
											   Valor = Registro.ValorLicencia,
											   IdUsuario = Registro.idUsuario,
											   IdLicencia = (Guid)Registro.idLicencia,
                                               Activo = Registro.Activo,                                               
                                               Aprobado = Registro.Aprobado,
                                               IdNegociacion = (Guid)Registro.IdNegociacion,
                                               PorcentajeDescuento = (decimal)Registro.PorcentajeDescuento                                               
											   }).FirstOrDefault();
				}
			}
			catch (Exception ex)
			{
				Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de ModuloLicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
				throw new Exception(ex.Message);
			}

			return ModuloLicenciaModel;
		}


		#endregion

		#region ACTUALIZAR
		/// <summary>
		/// Metodo Para Actualizar la informacion de la licencia
		/// </summary>
        /// <param name="datosModulo"></param>
        public static void Actualizar(BindingList<ModuloLicenciaModel> datosModulo)
		{
			try
			{
				// One context tracks every change made in the loop, and nothing reaches the
				// database until SaveChanges after it, so an exception mid-loop leaves all rows
				// unchanged.
				var entidadDatos = new GarbetraSISDBEntities();

				foreach (var itemModulo in datosModulo)
				{           
                            if (!string.IsNullOrEmpty(itemModulo.IdModuloLicencia.ToString()))
							{
								// Each item costs one database lookup by IdModuloLicencia, and the
								// result decides between delete, update and insert.
								var tabla = entidadDatos.ModuloLicencias.FirstOrDefault(c => c.idModuloLicencia == itemModulo.IdModuloLicencia);

                                if (tabla != null)
								{
                                       // Example: if an item's IdModuloLicencia exists and
                                       // Eliminar is true, the row is removed. If Eliminar is
                                       // false, every mapped column of that row is overwritten
                                       // with the model's values.
                                       if (itemModulo.Eliminar)
									{
											entidadDatos.ModuloLicencias.Remove(tabla);
									}
									else
									{
											tabla.idModuloLicencia = itemModulo.IdModuloLicencia;
											tabla.idCondicionLicencia = itemModulo.IdCondicionLicencia;
											tabla.idModulo = itemModulo.IdModulo;
											tabla.NumeroUsuario = itemModulo.TotalUsuario;
											tabla.ValorLicencia = itemModulo.Valor;
											tabla.idUsuario = itemModulo.IdUsuario;
											tabla.idLicencia = itemModulo.IdLicencia;
                                            tabla.Activo = itemModulo.Activo;                                                                                        
                                            tabla.Aprobado = itemModulo.Aprobado;
                                            tabla.IdNegociacion = itemModulo.IdNegociacion;
                                            tabla.PorcentajeDescuento = itemModulo.PorcentajeDescuento;

									}
								}
								else
								{
									// An item flagged for deletion that has no stored row is
									// skipped silently. An unflagged item with no stored row is
									// inserted, using the caller's IdModuloLicencia as its key
									// value.
									if (!itemModulo.Eliminar)
									{
											var modulo = new ModuloLicencia
											{
											idModuloLicencia = itemModulo.IdModuloLicencia,
											idCondicionLicencia = itemModulo.IdCondicionLicencia,
											idModulo = itemModulo.IdModulo,
											NumeroUsuario = itemModulo.TotalUsuario,
											ValorLicencia = itemModulo.Valor,
											idUsuario = itemModulo.IdUsuario,
											idLicencia = itemModulo.IdLicencia,
                                            Activo = itemModulo.Activo, 
                                            Aprobado = itemModulo.Aprobado,
                                            IdNegociacion = itemModulo.IdNegociacion,
                                            PorcentajeDescuento = itemModulo.PorcentajeDescuento
											};

											entidadDatos.ModuloLicencias.Add(modulo);
									}
								}
                            }
                        }
                
            
                // All removals, updates and inserts are submitted together in this single call.
                entidadDatos.SaveChanges();
                    
                }
			catch (Exception ex)
			{
				Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de ModuloLicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
				throw new Exception(ex.Message);
			}
        }

        /// <summary>
        /// This overload works like the single-argument Actualizar but on a context the caller
        /// supplies and keeps. It still calls SaveChanges itself, so any changes the caller already
        /// made on that context are committed by the same call. Unlike the other overload, it does
        /// not copy IdNegociacion or PorcentajeDescuento when updating. When inserting, it leaves
        /// idLicencia, IdNegociacion and PorcentajeDescuento unset.
        /// </summary>
        public static void Actualizar(BindingList<ModuloLicenciaModel> datosModulo, GarbetraSISDBEntities entidadDatos)
        {
            try
            {


                foreach (var itemModulo in datosModulo)
                {
                    if (!string.IsNullOrEmpty(itemModulo.IdModuloLicencia.ToString()))
                    {
                        var tabla = entidadDatos.ModuloLicencias.FirstOrDefault(c => c.idModuloLicencia == itemModulo.IdModuloLicencia);

                        if (tabla != null)
                        {
                            if (itemModulo.Eliminar)
                            {
                                entidadDatos.ModuloLicencias.Remove(tabla);
                            }
                            else
                            {
                                tabla.idModuloLicencia = itemModulo.IdModuloLicencia;
                                tabla.idCondicionLicencia = itemModulo.IdCondicionLicencia;
                                tabla.idModulo = itemModulo.IdModulo;
                                tabla.NumeroUsuario = itemModulo.TotalUsuario;
                                tabla.ValorLicencia = itemModulo.Valor;
                                tabla.idUsuario = itemModulo.IdUsuario;
                                tabla.idLicencia = itemModulo.IdLicencia;
                                tabla.Activo = itemModulo.Activo;
                                tabla.Aprobado = itemModulo.Aprobado;
                            }
                        }
                        else
                        {
                            if (!itemModulo.Eliminar)
                            {
                                var modulo = new ModuloLicencia
                                {
                                    idModuloLicencia = itemModulo.IdModuloLicencia,
                                    idCondicionLicencia = itemModulo.IdCondicionLicencia,
                                    idModulo = itemModulo.IdModulo,
                                    NumeroUsuario = itemModulo.TotalUsuario,
                                    ValorLicencia = itemModulo.Valor,
                                    idUsuario = itemModulo.IdUsuario,
                                    Activo = itemModulo.Activo,
                                    Aprobado = itemModulo.Aprobado
                                };

                                entidadDatos.ModuloLicencias.Add(modulo);
                            }
                        }
                    }
                }

                entidadDatos.SaveChanges();
        }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de ModuloLicenciaModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
			}
		}
		#endregion

		#region CONSULTAR LICENCIAS DEL CLIENTE

		/// <summary>
		/// Returns every column of each ModuloLicencia row for one licence. The id is bound as a
		/// named parameter rather than written into the SQL text.
		/// </summary>
		public static DataTable ConsultarXLicencia(Guid IdLicencia)
		{
			string query = "select * from modulolicencia where idlicencia = @IdLicencia";

			var parameters = new Dictionary<string, object> { { "@IdLicencia", IdLicencia } };

			var resultado = AccesoSQL.EjecutarQuery(query, parameters);

			return resultado;
		}

		public static DataTable ConsultarXCliente(Guid IdCliente)
		{
            // The inner joins keep only module licences whose licence exists and whose client id
            // matches a RegistroCliente row. Filtering on RegistroCliente.idRegistroCliente is
            // therefore the same as filtering on Licencia.idCliente, which is also returned as a
            // column.
            string query = @"select ModuloLicencia.idModuloLicencia, ModuloLicencia.idCondicionLicencia, ModuloLicencia.idModulo, ModuloLicencia.NumeroUsuario,
                                        ModuloLicencia.ValorLicencia, ModuloLicencia.idUsuario, ModuloLicencia.idLicencia, ModuloLicencia.Activo, ModuloLicencia.Aprobado,
                                        Licencia.idCliente, ModuloLicencia.IdNegociacion,ModuloLicencia.PorcentajeDescuento
                                                                                                                                       
                                                                                                                                       from ModuloLicencia 
                                         inner join Licencia on Licencia.idLicencia = ModuloLicencia.idLicencia 
                                        inner join RegistroCliente on RegistroCliente.idRegistroCliente = Licencia.idCliente 
                                        where RegistroCliente.idRegistroCliente = @IdCliente 
                                                                                                                                   ";

			// @IdCliente is the only parameter and is bound by name.
			var parameters = new Dictionary<string, object> { { "@IdCliente", IdCliente } };

			var resultado = AccesoSQL.EjecutarQuery(query, parameters);

			return resultado;
		}

		#endregion

		#endregion
	}
}
