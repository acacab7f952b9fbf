/*
 * Handles negotiation records linked to a licence condition through IdCondicionLicencia. Consultar
 * returns one of them as a model through Entity Framework. ConsultarNegociacion returns all of
 * them, newest first, as a DataTable from parameterised SQL. Actualizar writes a BindingList of
 * models back, deleting, updating or inserting each row by IdNegociacion, and commits once. The
 * properties spelled Porcetaje map to the PorcentajeDescuento and PorcentajeActualizacion columns.
 */
#region

using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Linq;

#endregion

namespace Garbetra.SIS.ReglasNegocio.Model
{
	/// <summary>
	/// Clase NegociacionModel que contiene los datos de la tabla NegociacionModel, 
	/// se maneja el acceso a datos bajo la tecnica Entity Framework, 
	/// se utiliza consultas Linq que son más sencillas y amigables.
	/// </summary>
    public class NegociacionModel
	{
		#region PROPIEDADES
		/// <summary>
		/// Eliminar is not persisted. It is set false on read, and Actualizar uses it to request
		/// deletion.
		/// </summary>
		[DisplayName("Eliminar")]
		public bool Eliminar { get; set; }

		[DisplayName("Id Negociacion")]
		public Guid IdNegociacion { get; set; }

		[DisplayName("Id Condicion Licencia")]
		public Guid IdCondicionLicencia { get; set; }

		[DisplayName("Total")]
		public Decimal Total { get; set; }

		[DisplayName("Porcetaje Descuento")]
		public decimal PorcetajeDescuento { get; set; }

		[DisplayName("Porcetaje Actualizacion")]
		public decimal PorcetajeActualizacion { get; set; }

		[DisplayName("Numero Factura")]
		public String NumeroFactura { get; set; }

		[DisplayName("Fecha Pronto Pago")]
		public DateTime FechaProntoPago { get; set; }

		[DisplayName("Ano")]
		public int Ano { get; set; }

		[DisplayName("Tipo Movimiento")]
		public String TipoMovimiento { get; set; }

		/// <summary>
		/// FechaRegistro, SubTotal and CubiertoHasta are cast to non-nullable types on read, so the
		/// model holds a concrete value for each of them.
		/// </summary>
		[DisplayName("Fecha Registro")]
		public DateTime FechaRegistro { get; set; }
		
		[DisplayName("Cubierto Hasta")]
        public DateTime CubiertoHasta { get; set; }
        
        [DisplayName("Nota")]
		public string Nota { get; set; }

		[DisplayName("SubTotal")]
		public decimal SubTotal { get; set; }
        #endregion

		#region MÉTODOS

		#region CONSULTAR

		/// <summary>
		/// Metodo para Consultar las negociaciones del cliente
		/// </summary>
        /// <param name="IdCondicionLicencia"></param>
        public static NegociacionModel Consultar(Guid IdCondicionLicencia)
		{
            NegociacionModel NegociacionModel = null;

			try
			{
				using (var enitidadDatos = new GarbetraSISDBEntities())
				{
                    // Several negotiations can share a licence condition, and this query has no
                    // ordering, so which one FirstOrDefault returns is not fixed.
                    // ConsultarNegociacion gives the full list sorted by FechaRegistro. Null is
                    // returned when the condition has no negotiations.
                    NegociacionModel = (from registro in enitidadDatos.Negociacions
                                   where registro.IdCondicionLicencia == IdCondicionLicencia
										   select new NegociacionModel
										   {
                                               
                                               Eliminar = false,
                                               IdNegociacion = registro.IdNegociacion,
                                               IdCondicionLicencia = registro.IdCondicionLicencia,
                                               Total = registro.Total,
                                               PorcetajeDescuento = registro.PorcentajeDescuento,
                                               PorcetajeActualizacion = registro.PorcentajeActualizacion,
                                               NumeroFactura = registro.NumeroFactura,
                                               FechaProntoPago = registro.FechaProntoPago,
                                               Ano = registro.Ano,
                                               TipoMovimiento = registro.TipoMovimiento,
                                               FechaRegistro = (DateTime)registro.FechaRegistro,
                                               Nota = registro.Nota,
                                               SubTotal = (decimal)registro.SubTotal,
                                               CubiertoHasta = (DateTime)registro.CubiertoHasta
											   }).FirstOrDefault();
				}
			}
			catch (Exception ex)
			{
                // Logs the full exception text, then rethrows a new Exception that carries only
                // the message.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar las NegociacionModel" + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
				throw new Exception(ex.Message);
			}

			return NegociacionModel;
		}

        /// <summary>
        /// Consulta la tabla Negociacion y devuelve un datatable
        /// </summary>
        /// <param name="IdCondicionLicencia"></param>
        /// <returns></returns>
		public static DataTable ConsultarNegociacion(Guid IdCondicionLicencia)
		{
			// FechaRegistro drives the descending order but is not in the select list, so rows
			// come back newest first without the date that sorts them. The spaces padding the
			// string pieces keep the SQL keywords apart once the pieces are concatenated.
			string query = " select IdNegociacion, IdCondicionLicencia, Total, PorcentajeDescuento, " +
                          "PorcentajeActualizacion, NumeroFactura, FechaProntoPago, Ano, TipoMovimiento," +
                          "SubTotal,Nota,CubiertoHasta" +
                          "                                                          from negociacion where IdCondicionLicencia = @IdCondicionLicencia "+
						  "                  order by FechaRegistro desc                                                        ";

			// The condition id is bound as @IdCondicionLicencia rather than written into the SQL
			// text.
			var parameters = new Dictionary<string, object> { { "@IdCondicionLicencia", IdCondicionLicencia } };

			var resultado = AccesoSQL.EjecutarQuery(query, parameters);

			return resultado;
		}

		#endregion

		#region ACTUALIZAR
		/// <summary>
		/// Actualiza las negociaciones del cliente
		/// </summary>
        /// <param name="DatosNegociacion"></param>
        public static void Actualizar(BindingList<NegociacionModel> DatosNegociacion)
        {
			try
			{
				// A single context gathers every change, and SaveChanges after the loop sends them
				// together, so a failure before that point leaves the table untouched.
				var entidadDatos = new GarbetraSISDBEntities();

				foreach (var itemNegociacion in DatosNegociacion)
				{
					if (!String.IsNullOrEmpty(itemNegociacion.IdNegociacion.ToString()))
					{
						// Each item triggers one database lookup by IdNegociacion.
						var tabla = entidadDatos.Negociacions.FirstOrDefault(c => c.IdNegociacion == itemNegociacion.IdNegociacion);

						if (tabla != null)
						{
							if (itemNegociacion.Eliminar)
							{
								entidadDatos.Negociacions.Remove(tabla);
							}
							else
							{
								// Example: an existing row with Eliminar false has all thirteen
								// mapped fields replaced, FechaRegistro included. The caller must
								// therefore send the stored values for any field it does not mean
								// to change.
								tabla.IdNegociacion = itemNegociacion.IdNegociacion;
								tabla.IdCondicionLicencia = itemNegociacion.IdCondicionLicencia;
								tabla.Total = itemNegociacion.Total;
								tabla.PorcentajeDescuento = itemNegociacion.PorcetajeDescuento;
								tabla.PorcentajeActualizacion = itemNegociacion.PorcetajeActualizacion;
								tabla.NumeroFactura = itemNegociacion.NumeroFactura;
								tabla.FechaProntoPago = itemNegociacion.FechaProntoPago;
								tabla.Ano = itemNegociacion.Ano;
								tabla.TipoMovimiento = itemNegociacion.TipoMovimiento;
								tabla.FechaRegistro = itemNegociacion.FechaRegistro;
								tabla.CubiertoHasta = itemNegociacion.CubiertoHasta;
								tabla.SubTotal = itemNegociacion.SubTotal;
								tabla.Nota = itemNegociacion.Nota;								
							}
						}
						else
						{
							// A new row is added only when the id is not stored and the item is
							// not flagged. A flagged item with no stored row is skipped.
							if (!itemNegociacion.Eliminar)
							{
								var Negociacion = new Negociacion
								{
									IdNegociacion = itemNegociacion.IdNegociacion,
									IdCondicionLicencia = itemNegociacion.IdCondicionLicencia,
									Total = itemNegociacion.Total,
									PorcentajeDescuento = itemNegociacion.PorcetajeDescuento,
									PorcentajeActualizacion = itemNegociacion.PorcetajeActualizacion,
									NumeroFactura = itemNegociacion.NumeroFactura,
									FechaProntoPago = itemNegociacion.FechaProntoPago,
									Ano = itemNegociacion.Ano,
									TipoMovimiento = itemNegociacion.TipoMovimiento,
									FechaRegistro = itemNegociacion.FechaRegistro,
									CubiertoHasta = itemNegociacion.CubiertoHasta,
									SubTotal = itemNegociacion.SubTotal,
									Nota = itemNegociacion.Nota
								};

								entidadDatos.Negociacions.Add(Negociacion);
							}
						}
					}
				}

				entidadDatos.SaveChanges();

            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de CuotasModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
        }
		#endregion
		#endregion
	}
}
