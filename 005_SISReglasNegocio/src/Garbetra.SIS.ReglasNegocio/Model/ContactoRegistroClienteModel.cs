/*
 * Keeps the links between contacts and client registrations in the ContactoRegistroClientes table.
 * Each link has its own key plus a contact key and a registration key. Consultar(Guid) returns the
 * first link of a registration through the entity context. Consultar(Guid, Guid) checks one
 * specific pair with parameterized SQL. Actualizar deletes, updates or inserts links from a
 * BindingList and commits them with one SaveChanges. ContactoClienteModel.ConsultarContacto reads
 * contacts through these same links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class ContactoRegistroClienteModel
    {
        #region Atributos

        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        /// <summary>
        /// Actualizar matches stored links on this key. A value missing from the table produces an
        /// insert that keeps it.
        /// </summary>
        [DisplayName("Id Contacto RegistroCliente")]
        public Guid IdContactoRegistroCliente { get; set; }

        [DisplayName("Id Contacto")]
        public Guid IdContacto { get; set; }

        /// <summary>
        /// Maps to the table's IdRegistroCliente column, not to a contact's idCliente.
        /// </summary>
        [DisplayName("Id Cliente")]
        public Guid IdCliente { get; set; }

        #endregion

        #region Constructor


        #endregion

        #region Metodos

        /// <summary>
        /// Matches on IdRegistroCliente and returns the first link found, or null. With no
        /// ordering, which of several links comes back is not fixed.
        /// </summary>
        public static ContactoRegistroClienteModel Consultar(Guid IdCliente)
        {
            ContactoRegistroClienteModel Resultado = null;

            try
            {
                GarbetraSISDBEntities bdContacto = new GarbetraSISDBEntities();

                Resultado = (from contactoRegistroCliente in bdContacto.ContactoRegistroClientes
                             where contactoRegistroCliente.IdRegistroCliente == IdCliente
                             select new ContactoRegistroClienteModel
                             {
                                 Eliminar = false,
                                 IdContactoRegistroCliente = contactoRegistroCliente.IdContactoRegistroCliente,
                                 IdContacto = contactoRegistroCliente.IdContactoCliente,
                                 IdCliente = contactoRegistroCliente.IdRegistroCliente
                             }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar los contactos " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return Resultado;
        }

        /// <summary>
        /// Takes the contact first and then the registration. It returns the
        /// IdContactoRegistroCliente of every link joining the two, so an empty table means they
        /// are not linked yet.
        /// </summary>
        public static DataTable Consultar(Guid idContacto, Guid idCliente)
        {
            String sql = @"select IdContactoRegistroCliente from ContactoRegistroCliente   
              where IdContactoCliente = @idContacto and IdRegistroCliente = @idCliente    
";

            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            parameters.Add("@idCliente", idCliente);
            parameters.Add("@idContacto", idContacto);

            DataTable DatosConsulta = AccesoSQL.EjecutarQuery(sql, parameters);

            return DatosConsulta;
        }

        /// <summary>
        /// Uses one context for the whole list and commits once at the end. Per item: an existing
        /// link is removed when flagged Eliminar, otherwise its contact and registration keys are
        /// overwritten. A missing link is inserted unless it is flagged.
        /// </summary>
        public static void Actualizar(BindingList<ContactoRegistroClienteModel> DatosContactoRegistroCliente)
        {
            try
            {
                GarbetraSISDBEntities ServicioEntidad = new GarbetraSISDBEntities();
                foreach (ContactoRegistroClienteModel itemContacto in DatosContactoRegistroCliente)
                {

                    if (!string.IsNullOrEmpty(itemContacto.IdContactoRegistroCliente.ToString()))
                    {

                        // Each lookup queries the database, so two new items with the same link
                        // key are both queued as inserts.
                        ContactoRegistroCliente DBRow = ServicioEntidad.ContactoRegistroClientes.Where(c => c.IdContactoRegistroCliente == itemContacto.IdContactoRegistroCliente).FirstOrDefault();

                        if (DBRow != null)
                        {
                            if (itemContacto.Eliminar == true)
                            {
                                ServicioEntidad.ContactoRegistroClientes.Remove(DBRow);
                            }
                            else
                            {
                                DBRow.IdContactoRegistroCliente = itemContacto.IdContactoRegistroCliente;
                                DBRow.IdRegistroCliente = itemContacto.IdCliente;
                                DBRow.IdContactoCliente = itemContacto.IdContacto;
                            }
                        }
                        else
                        {
                            // A flagged item with no stored link is skipped.
                            if (itemContacto.Eliminar == false)
                            {
                                ContactoRegistroCliente NewDBRow = new ContactoRegistroCliente();
                                NewDBRow.IdContactoRegistroCliente = itemContacto.IdContactoRegistroCliente;
                                NewDBRow.IdRegistroCliente = itemContacto.IdCliente;
                                NewDBRow.IdContactoCliente = itemContacto.IdContacto;
                                ServicioEntidad.ContactoRegistroClientes.Add(NewDBRow);
                            }
                        }
                    }
                }
                ServicioEntidad.SaveChanges();
            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo actualizar de RegistroClienteModel " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
        }

        #endregion
    }
}
