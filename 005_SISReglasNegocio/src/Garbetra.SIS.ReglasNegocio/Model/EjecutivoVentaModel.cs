/*
 * Reads and saves sales executive rows in the EjecutivoVentas table. The two Consultar overloads
 * look up one executive by id or by email through a new entity context and return the first match
 * or null. ConsultarEjecutivoVenta returns the id and Activo of every row with a given email.
 * Actualizar applies a BindingList of deletions, updates and inserts with one SaveChanges. Errors
 * here go to no trace file and are rethrown as a new Exception carrying only the message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ComponentModel;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class EjecutivoVentaModel
    {
        #region Atributos

        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        [DisplayName("IdEjecutivoVenta")]
        public Guid IdEjecutivoVenta { get; set; }

        [DisplayName("Nombre")]
        public string Nombre { get; set; }

        [DisplayName("Telefono")]
        public string Telefono { get; set; }

        [DisplayName("Email")]
        public string Email { get; set; }

        /// <summary>
        /// The reads cast the stored Activo to bool, so the column is nullable, and a matched row
        /// with a null Activo makes the read fail.
        /// </summary>
        [DisplayName("Activo")]
        public bool Activo { get; set; }

        #endregion

        #region Constructor


        #endregion

        #region Metodos

        /// <summary>
        /// Returns the executive stored with this id, or null when the id is absent.
        /// </summary>
        public static EjecutivoVentaModel Consultar(Guid IdEjecutivoVenta)
        {
            EjecutivoVentaModel Resultado = null;

            try
            {
                GarbetraSISDBEntities bdEjecutivoVenta = new GarbetraSISDBEntities();

                Resultado = (from Registro in bdEjecutivoVenta.EjecutivoVentas
                             where Registro.idEjecutivoVenta == IdEjecutivoVenta
                             select new EjecutivoVentaModel
                             {
                               Eliminar =false,
                               IdEjecutivoVenta =Registro.idEjecutivoVenta,
                               Nombre = Registro.Nombre,
                               Telefono = Registro.Telefono,
                               Activo =(bool)Registro.Activo,
                               Email=Registro.Email,
                             }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return Resultado;
        }

        /// <summary>
        /// Matches Email exactly. When several executives share an address, only the first one
        /// found is returned, in no defined order.
        /// </summary>
        public static EjecutivoVentaModel Consultar(String Email)
        {
            EjecutivoVentaModel Resultado = null;

            try
            {
                GarbetraSISDBEntities bdEjecutivoVenta = new GarbetraSISDBEntities();

                Resultado = (from Registro in bdEjecutivoVenta.EjecutivoVentas
                             where Registro.Email == Email
                             select new EjecutivoVentaModel
                             {
                                 Eliminar = false,
                                 IdEjecutivoVenta = Registro.idEjecutivoVenta,
                                 Nombre = Registro.Nombre,
                                 Telefono = Registro.Telefono,
                                 Activo = (bool)Registro.Activo,
                                 Email = Registro.Email,
                             }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return Resultado;
        }

        /// <summary>
        /// Per item: a stored row is removed when Eliminar is set and overwritten otherwise. A
        /// missing row is inserted with the item's own IdEjecutivoVenta unless flagged. One
        /// SaveChanges commits all of it. For example, existing A unflagged, missing B unflagged
        /// and missing C flagged give one update, one insert and nothing for C.
        /// </summary>
        public static void Actualizar(BindingList<EjecutivoVentaModel> datosEjecutivoVenta)
        {
            try
            {
                GarbetraSISDBEntities BdEjecutivoVenta = new GarbetraSISDBEntities();
                foreach (EjecutivoVentaModel itemEjecutivo in datosEjecutivoVenta)
                {

                    if (!string.IsNullOrEmpty(itemEjecutivo.IdEjecutivoVenta.ToString()))
                    {

                        // Each lookup hits the database, so duplicate new ids within the list are
                        // all queued as inserts.
                        EjecutivoVenta DBRow = BdEjecutivoVenta.EjecutivoVentas.Where(c => c.idEjecutivoVenta == itemEjecutivo.IdEjecutivoVenta).FirstOrDefault();

                        if (DBRow != null)
                        {
                            if (itemEjecutivo.Eliminar == true)
                            {
                                BdEjecutivoVenta.EjecutivoVentas.Remove(DBRow);
                            }
                            else
                            {
                                DBRow.idEjecutivoVenta = itemEjecutivo.IdEjecutivoVenta;
                                DBRow.Nombre = itemEjecutivo.Nombre;
                                DBRow.Telefono = itemEjecutivo.Telefono;
                                DBRow.Activo = itemEjecutivo.Activo;
                                DBRow.Email = itemEjecutivo.Email;
                            }
                        }
                        else
                        {
                            if (itemEjecutivo.Eliminar == false)
                            {
                                EjecutivoVenta NewDBRow = new EjecutivoVenta();
                                NewDBRow.idEjecutivoVenta = itemEjecutivo.IdEjecutivoVenta;
                                NewDBRow.Nombre = itemEjecutivo.Nombre;
                                NewDBRow.Telefono = itemEjecutivo.Telefono;
                                NewDBRow.Activo = itemEjecutivo.Activo;
                                NewDBRow.Email = itemEjecutivo.Email;
                                BdEjecutivoVenta.EjecutivoVentas.Add(NewDBRow);
                            }
                        }
                    }
                }
                BdEjecutivoVenta.SaveChanges();
            }
            catch (Exception ex)
            {
                // The caller gets a plain Exception with the original message; the original
                // exception type and stack trace are not kept.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns idEjecutivoVenta and Activo for every row with this email. A caller can tell an
        /// unknown address (no rows) from an inactive one (Activo false).
        /// </summary>
        public static DataTable ConsultarEjecutivoVenta(String Email)
        {
            String sql = "select idEjecutivoVenta, Activo from EjecutivoVenta where Email = @Email";

            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            parameters.Add("@Email", Email);

            DataTable DatosConsulta = AccesoSQL.EjecutarQuery(sql, parameters);
            return DatosConsulta;
        }
        #endregion
    }
}
