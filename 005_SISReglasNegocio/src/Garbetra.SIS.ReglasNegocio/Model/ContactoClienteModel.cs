/*
 * Reads and saves client contacts in the ContactoClientes table, moving data between entity rows
 * and a bindable model whose properties carry display names. Reads come in two styles. The
 * Consultar overloads query a new GarbetraSISDBEntities context and return the first match or
 * null. ConsultarContacto and ConsultarEmailContacto run parameterized SQL through AccesoSQL and
 * return every matching row as a DataTable. Each Actualizar overload walks a BindingList and
 * deletes, updates or inserts rows keyed by IdContacto, then commits the whole list with one
 * SaveChanges call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class ContactoClienteModel
    {
        #region Atributos

        /// <summary>
        /// Read only by Actualizar: true removes an existing stored row, and an item set to true
        /// that has no stored row is skipped. The queries always set this to false.
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }

        /// <summary>
        /// Actualizar looks up the stored row by this value. If the table has no such row,
        /// Actualizar inserts one that keeps this same value.
        /// </summary>
        [DisplayName("Id Contacto")]
        public Guid IdContacto { get; set; }

        /// <summary>
        /// The reads cast the stored idCliente to Guid, so the column is nullable, and a matched
        /// row whose idCliente is null makes that read fail.
        /// </summary>
        [DisplayName("Id Cliente")]
        public Guid IdCliente { get; set; }

        [DisplayName("Nombre")]
        public string Nombre { get; set; }

        [DisplayName("Cargo")]
        public string Cargo { get; set; }

        [DisplayName("Email")]
        public string Email { get; set; }

        [DisplayName("Activo")]
        public bool Activo { get; set; }

        [DisplayName("TelefonoFijo")]
        public string TelefonoFijo { get; set; }

        [DisplayName("Celular")]
        public string Celular { get; set; }

        #endregion

        #region Constructor


        #endregion

        #region Metodos

        /// <summary>
        /// Returns the first contact whose idCliente equals the argument, or null when none
        /// matches. The query has no ordering, so a client with several contacts can get any one of
        /// them back.
        /// </summary>
        public static ContactoClienteModel Consultar(Guid IdCliente)
        {
            ContactoClienteModel Resultado = null;

            try
            {
                // Each call opens its own context. The projected models are not entities, so edits
                // to them reach the table only through Actualizar.
                GarbetraSISDBEntities bdContacto = new GarbetraSISDBEntities();

                Resultado = (from contactoCliente in bdContacto.ContactoClientes
                             where contactoCliente.idCliente == IdCliente
                             select new ContactoClienteModel
                             {
                                 Eliminar = false,
                                 IdContacto = contactoCliente.idContacto,
                                 IdCliente = (Guid)contactoCliente.idCliente,
                                 Nombre = contactoCliente.Nombre,
                                 Cargo = contactoCliente.cargo,
                                 Email = contactoCliente.email,
                                 Activo = contactoCliente.Activo,
                                 TelefonoFijo = contactoCliente.TelefonoFijo,
                                 Celular = contactoCliente.Celular
                             }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // The trace file receives the full exception text. The caller receives a new
                // Exception that carries only the message.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar los contactos " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return Resultado;
        }

        /// <summary>
        /// Uses the same projection as the Guid overload but matches email exactly as passed. It
        /// returns the first contact with that address, or null.
        /// </summary>
        public static ContactoClienteModel Consultar(string Email)
        {
            ContactoClienteModel Resultado = null;

            try
            {
                GarbetraSISDBEntities bdContacto = new GarbetraSISDBEntities();

                Resultado = (from contactoCliente in bdContacto.ContactoClientes
                             where contactoCliente.email ==Email
                             select new ContactoClienteModel
                             {
                                 Eliminar = false,
                                 IdContacto = contactoCliente.idContacto,
                                 IdCliente = (Guid)contactoCliente.idCliente,
                                 Nombre = contactoCliente.Nombre,
                                 Cargo = contactoCliente.cargo,
                                 Email = contactoCliente.email,
                                 Activo = contactoCliente.Activo,
                                 TelefonoFijo = contactoCliente.TelefonoFijo,
                                 Celular = contactoCliente.Celular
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
        /// Does not filter on the contact's own idCliente column. It joins through
        /// ContactoRegistroCliente and returns contacts linked to the registration whose
        /// IdRegistroCliente equals the argument.
        /// </summary>
        public static DataTable ConsultarContacto(Guid IdCliente)
        {
            // distinct collapses a contact that is linked more than once to the same registration
            // into one row. TelefonoFijo comes back under the column name Fijo, which readers of
            // the DataTable must use.
            String sql = @"select distinct A.idContacto, A.idCliente, A.Nombre, A.email, A.cargo, A.Activo, A.TelefonoFijo as Fijo, A.Celular from ContactoCliente A
                                                                         inner join ContactoRegistroCliente B on A.idContacto = B.IdContactoCliente                                                                     where B.IdRegistroCliente = @IdCliente
";

            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            // The key must match the @IdCliente placeholder in the SQL text, and the Guid is bound
            // as a parameter value.
            parameters.Add("@IdCliente", IdCliente);

            DataTable DatosConsulta = AccesoSQL.EjecutarQuery(sql, parameters);

            return DatosConsulta;
        }

        /// <summary>
        /// Returns Email, IdContacto and Activo for every contact stored with this address, so an
        /// empty table means the address is unused. Only the returned column is trimmed, not the
        /// value used in the match.
        /// </summary>
        public static DataTable ConsultarEmailContacto(String Email)
        {
            String sql = "select rtrim(ltrim(email))as Email,IdContacto,Activo from contactocliente where Email = @Email";

            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            parameters.Add("@Email", Email);

            DataTable DatosConsulta = AccesoSQL.EjecutarQuery(sql, parameters);
            return DatosConsulta;
        }

        /// <summary>
        /// Applies every item to one context, and nothing reaches the database before the final
        /// SaveChanges. The per-item rules are: a stored row flagged Eliminar is removed, a stored
        /// row not flagged has all its fields overwritten, and a missing row is inserted unless
        /// flagged. For example, a list holding a new contact and an existing one flagged Eliminar
        /// produces one insert and one delete.
        /// </summary>
        public static void Actualizar(BindingList<ContactoClienteModel> DatosContactoCliente)
        {
            try
            {
                GarbetraSISDBEntities ServicioEntidad = new GarbetraSISDBEntities();
                foreach (ContactoClienteModel itemContacto in DatosContactoCliente)
                {

                    if (!string.IsNullOrEmpty(itemContacto.IdContacto.ToString()))
                    {

                        // Runs one database query per item. Rows added earlier in this loop are
                        // not found again, so two new items with the same IdContacto are both
                        // queued as inserts.
                        ContactoCliente DBRow = ServicioEntidad.ContactoClientes.Where(c => c.idContacto == itemContacto.IdContacto).FirstOrDefault();

                        if (DBRow != null)
                        {
                            if (itemContacto.Eliminar == true)
                            {
                                ServicioEntidad.ContactoClientes.Remove(DBRow);
                            }
                            else
                            {
                                // Every field is copied, so a null Nombre, Email or phone in the
                                // item clears the stored value.
                                DBRow.idContacto = itemContacto.IdContacto;
                                DBRow.idCliente = itemContacto.IdCliente;
                                DBRow.Nombre = itemContacto.Nombre;
                                DBRow.cargo = itemContacto.Cargo;
                                DBRow.email = itemContacto.Email;
                                DBRow.Activo = itemContacto.Activo;
                                DBRow.TelefonoFijo = itemContacto.TelefonoFijo;
                                DBRow.Celular = itemContacto.Celular;
                            }
                        }
                        else
                        {
                            // An item marked for deletion that has no stored row is neither
                            // inserted nor removed.
                            if (itemContacto.Eliminar == false)
                            {
                                ContactoCliente NewDBRow = new ContactoCliente();
                                NewDBRow.idContacto = itemContacto.IdContacto;
                                NewDBRow.idCliente = itemContacto.IdCliente;
                                NewDBRow.Nombre = itemContacto.Nombre;
                                NewDBRow.cargo = itemContacto.Cargo;
                                NewDBRow.email = itemContacto.Email;
                                NewDBRow.Activo = itemContacto.Activo;
                                NewDBRow.TelefonoFijo = itemContacto.TelefonoFijo;
                                NewDBRow.Celular = itemContacto.Celular;
                                ServicioEntidad.ContactoClientes.Add(NewDBRow);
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

        /// <summary>
        /// Follows the same per-item rules as the other overload but works on the caller's context.
        /// Its SaveChanges also commits any other changes that context already tracks, and the
        /// context stays the caller's to dispose.
        /// </summary>
        public static void Actualizar(BindingList<ContactoClienteModel> DatosContactoCliente, GarbetraSISDBEntities entidadDatos)
        {
            try
            {
                foreach (ContactoClienteModel itemContacto in DatosContactoCliente)
                {

                    if (!string.IsNullOrEmpty(itemContacto.IdContacto.ToString()))
                    {

                        // When the caller's context already tracks the row, the query returns that
                        // same tracked instance, and the copy below then overwrites its fields.
                        ContactoCliente DBRow = entidadDatos.ContactoClientes.Where(c => c.idContacto == itemContacto.IdContacto).FirstOrDefault();

                        if (DBRow != null)
                        {
                            if (itemContacto.Eliminar == true)
                            {
                                entidadDatos.ContactoClientes.Remove(DBRow);
                            }
                            else
                            {
                                DBRow.idContacto = itemContacto.IdContacto;
                                DBRow.idCliente = itemContacto.IdCliente;
                                DBRow.Nombre = itemContacto.Nombre;
                                DBRow.cargo = itemContacto.Cargo;
                                DBRow.email = itemContacto.Email;
                                DBRow.Activo = itemContacto.Activo;
                                DBRow.TelefonoFijo = itemContacto.TelefonoFijo;
                                DBRow.Celular = itemContacto.Celular;
                            }
                        }
                        else
                        {
                            if (itemContacto.Eliminar == false)
                            {
                                ContactoCliente NewDBRow = new ContactoCliente();
                                NewDBRow.idContacto = itemContacto.IdContacto;
                                NewDBRow.idCliente = itemContacto.IdCliente;
                                NewDBRow.Nombre = itemContacto.Nombre;
                                NewDBRow.cargo = itemContacto.Cargo;
                                NewDBRow.email = itemContacto.Email;
                                NewDBRow.Activo = itemContacto.Activo;
                                NewDBRow.TelefonoFijo = itemContacto.TelefonoFijo;
                                NewDBRow.Celular = itemContacto.Celular;
                                entidadDatos.ContactoClientes.Add(NewDBRow);
                            }
                        }
                    }
                }
                entidadDatos.SaveChanges();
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
