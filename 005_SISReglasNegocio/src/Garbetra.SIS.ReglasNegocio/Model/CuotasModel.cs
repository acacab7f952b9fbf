/*
 * Reads and saves installment rows in the Cuotas table for a negotiation. Consultar returns one
 * installment of a negotiation through the entity context, or null. ConsultarCuota returns all of
 * them as a DataTable sorted by NumeroCuota. Actualizar applies a BindingList of edits keyed by
 * IdCuota and commits them with one SaveChanges. Errors are written to the trace file and rethrown
 * with only their message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ComponentModel;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class CuotasModel
    {
        #region Atributos

        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        [DisplayName("Id Cuota")]
        public Guid IdCuota { get; set; }

        [DisplayName("Id Negociacion")]
        public Guid IdNegociacion { get; set; }

        [DisplayName("Numero Cuota")]
        public int NumeroCuota { get; set; }

        [DisplayName("Fecha")]
        public DateTime Fecha { get; set; }

        [DisplayName("Tipo Movimiento")]
        public string TipoMovimiento { get; set; }

        [DisplayName("Valor")]
        public decimal Valor { get; set; }

        [DisplayName("Concepto")]
        public string Concepto { get; set; }


        #endregion

        #region Constructor


        #endregion

        #region Metodos

        /// <summary>
        /// Returns a single installment or null. The query has no ordering, so the result is not
        /// necessarily the one with NumeroCuota 1. ConsultarCuota gives the full ordered list.
        /// </summary>
        public static CuotasModel Consultar(Guid IdNegociacion)
        {
            CuotasModel Resultado = null;

            try
            {
                GarbetraSISDBEntities bdCuota = new GarbetraSISDBEntities();

                Resultado = (from cuota in bdCuota.Cuotas
                             where cuota.IdNegociacion == IdNegociacion
                             select new CuotasModel
                             {
                                 Eliminar = false,
                                 IdCuota = cuota.IdCuota,
                                 IdNegociacion = cuota.IdNegociacion,
                                 NumeroCuota = cuota.NumeroCuota,
                                 Fecha = cuota.Fecha,
                                 Valor = cuota.Valor,
                                 Concepto = cuota.Concepto
                             }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar las cuotas" + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return Resultado;
        }

        public static DataTable ConsultarCuota(Guid IdNegociacion)
        {
            // Every row shares the same IdNegociacion, so the first sort key changes nothing and
            // rows come back by NumeroCuota. For example, installments stored as 3, 1, 2 are
            // returned as 1, 2, 3.
            String sql = @"select IdCuota, IdNegociacion, NumeroCuota, Fecha, Valor, Concepto from cuota where IdNegociacion=@IdNegociacion order by IdNegociacion, NumeroCuota";

            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            parameters.Add("@IdNegociacion", IdNegociacion);

            DataTable DatosConsulta = AccesoSQL.EjecutarQuery(sql, parameters);

            return DatosConsulta;
        }

        /// <summary>
        /// Per item keyed by IdCuota: an existing row is removed when Eliminar is set, otherwise
        /// its negotiation, number, date, amount and concept are overwritten. A missing row is
        /// inserted unless flagged. Nothing is stored until the closing SaveChanges, which commits
        /// the whole list together.
        /// </summary>
        public static void Actualizar(BindingList<CuotasModel> DatosCuotas)
        {
            try
            {
                GarbetraSISDBEntities BdCuota = new GarbetraSISDBEntities();
                foreach (CuotasModel itemCuota in DatosCuotas)
                {

                    if (!string.IsNullOrEmpty(itemCuota.IdCuota.ToString()))
                    {

                        // Queries the database for each item, so an installment added earlier in
                        // this loop is not found again. Two new items with the same IdCuota are
                        // both queued for insertion.
                        Cuota DBRow = BdCuota.Cuotas.Where(c => c.IdCuota == itemCuota.IdCuota).FirstOrDefault();

                        if (DBRow != null)
                        {
                            if (itemCuota.Eliminar == true)
                            {
                                BdCuota.Cuotas.Remove(DBRow);
                            }
                            else
                            {
                                DBRow.IdCuota = itemCuota.IdCuota;
                                DBRow.IdNegociacion = itemCuota.IdNegociacion;
                                DBRow.NumeroCuota = itemCuota.NumeroCuota;
                                DBRow.Fecha = itemCuota.Fecha;
                                DBRow.Valor = itemCuota.Valor;
                                DBRow.Concepto = itemCuota.Concepto;

                            }
                        }
                        else
                        {
                            // A flagged item with no stored row is skipped rather than inserted.
                            if (itemCuota.Eliminar == false)
                            {
                                Cuota NewDBRow = new Cuota();
                                NewDBRow.IdCuota = itemCuota.IdCuota;
                                NewDBRow.IdNegociacion = itemCuota.IdNegociacion;
                                NewDBRow.NumeroCuota = itemCuota.NumeroCuota;
                                NewDBRow.Fecha = itemCuota.Fecha;
                                NewDBRow.Valor = itemCuota.Valor;
                                NewDBRow.Concepto = itemCuota.Concepto;
                                BdCuota.Cuotas.Add(NewDBRow);
                            }
                        }
                    }
                }
                BdCuota.SaveChanges();
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de CuotasModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
        }

        #endregion
    }

}
