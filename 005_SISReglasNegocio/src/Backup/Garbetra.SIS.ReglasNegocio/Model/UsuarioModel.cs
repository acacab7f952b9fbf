/*
 * Loads and saves user accounts through UsuarioModel, which holds the name, email, password bytes,
 * phone value and active flag. Consultar finds one user by id or by email, and returns null when
 * there is no match. Actualizar takes a bound list, removes, overwrites or inserts the matching
 * Usuario rows by idUsuario, and commits them with one SaveChanges call. Each method opens its own
 * context, and any failure is rethrown as an Exception carrying only the message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Garbetra.SIS.ReglasNegocio.Model
{
    public class UsuarioModel
    {
        /// <summary>
        /// Reads set this to false. When Actualizar sees it as true, the stored user is removed.
        /// </summary>
        [DisplayName("Eliminar")]
        public bool Eliminar { get; set; }
        
        [DisplayName("idUsuario")]
        public Guid idUsuario { get; set; }

        [DisplayName("Nombre")]
        public string Nombre { get; set; }

        [DisplayName("eMail")]
        public string eMail { get; set; }

        /// <summary>
        /// The bytes are copied to and from the row unchanged. Nothing here derives or checks them.
        /// </summary>
        [DisplayName("password")]
        public byte[] password { get; set; }

        [DisplayName("Celuar")]
        public string Celuar { get; set; }

        /// <summary>
        /// The queries cast the stored value to bool.
        /// </summary>
        [DisplayName("Activo")]
        public bool Activo { get; set; }


        /// <summary>
        /// The method returns null if no user has this id. If the matching row's Activo is null,
        /// the (bool) cast cannot be materialized and the call throws.
        /// </summary>
        public static UsuarioModel Consultar(Guid IdUsuario)
        {
            UsuarioModel UsuarioModelObj = null;
            try
            {
                var db = new GarbetraSISDBEntities();
                UsuarioModelObj =
                db.Usuarios.Where(c => c.idUsuario == IdUsuario)
                .Select(Registro => new UsuarioModel
                {
                    Eliminar = false,
                    idUsuario = Registro.idUsuario,
                    Nombre = Registro.Nombre,
                    eMail = Registro.eMail,
                    password = Registro.password,
                    Celuar = Registro.Celuar,
                    Activo = (bool)Registro.Activo
                }
                ).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return UsuarioModelObj;
        }

        /// <summary>
        /// The email must match exactly. No order is given, so when several users share an address,
        /// FirstOrDefault returns whichever row the database yields first.
        /// </summary>
        public static UsuarioModel Consultar(string Email)
        {
            UsuarioModel UsuarioModelObj = null;
            try
            {
                var db = new GarbetraSISDBEntities();
                UsuarioModelObj =
                db.Usuarios.Where(c => c.eMail == Email)
                .Select(Registro => new UsuarioModel
                {
                    Eliminar = false,
                    idUsuario = Registro.idUsuario,
                    Nombre = Registro.Nombre,
                    eMail = Registro.eMail,
                    password = Registro.password,
                    Celuar = Registro.Celuar,
                    Activo = (bool)Registro.Activo
                }
                ).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return UsuarioModelObj;
        }


        /// <summary>
        /// Every field of a stored user is overwritten, including password. An item built without
        /// the current password bytes replaces the stored ones, and a null value clears them. All
        /// changes are committed together by the final SaveChanges.
        /// </summary>
        public static void Actualizar(BindingList<UsuarioModel> DatosUsuario)
        {

            try
            {
                var db = new GarbetraSISDBEntities();
                foreach (UsuarioModel dbrow in DatosUsuario)
                {
                    // Because a Guid's text is never empty, this check never excludes an item.
                    if (!string.IsNullOrEmpty(dbrow.idUsuario.ToString()))
                    {
                        // This searches the database only, so a user added earlier in the same
                        // call is not matched.
                        Garbetra.SIS.ReglasNegocio.Usuario EditRow = db.Usuarios.Where(c => c.idUsuario == dbrow.idUsuario).FirstOrDefault();
                        if (EditRow != null)
                        {
                            if (dbrow.Eliminar)
                            {
                                db.Usuarios.Remove(EditRow);
                            }
                            else
                            {
                                // The id is written back as the same value it was found by.
                                EditRow.idUsuario = dbrow.idUsuario;
                                EditRow.Nombre = dbrow.Nombre;
                                EditRow.eMail = dbrow.eMail;
                                EditRow.password = dbrow.password;
                                EditRow.Celuar = dbrow.Celuar;
                                EditRow.Activo = dbrow.Activo;
                            }
                        }
                        else
                        {
                            // An item marked for deletion that has no stored user is ignored.
                            if (!dbrow.Eliminar)
                            {
                                Usuario newRow = new Usuario();
                                newRow.idUsuario = dbrow.idUsuario;
                                newRow.Nombre = dbrow.Nombre;
                                newRow.eMail = dbrow.eMail;
                                newRow.password = dbrow.password;
                                newRow.Celuar = dbrow.Celuar;
                                newRow.Activo = dbrow.Activo;
                                db.Usuarios.Add(newRow);
                            }
                        }

                    }
                }
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
