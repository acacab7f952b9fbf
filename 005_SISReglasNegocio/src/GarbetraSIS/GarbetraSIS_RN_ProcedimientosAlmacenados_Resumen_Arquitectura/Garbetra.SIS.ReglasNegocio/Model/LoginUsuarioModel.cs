using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;


namespace Garbetra.SIS.ReglasNegocio.Model
{
    /// <summary>
    /// Lookups used at login: the user by email, and the menu options that user's groups may see.
    /// </summary>
    public class LoginUsuarioModel
    {
        /// <summary>
        /// The email comparison runs in SQL, so case sensitivity follows the database collation.
        /// </summary>
        public static Usuario ConsultarUsuario(string loginEmail)
        {
            // This instance is replaced by the query result; the method returns null when no user
            // has the given email.
            Usuario resultado = new Usuario();
            GarbetraSISDBEntities entidadDatos;

            try
            {
                // Se abre el contexto de la base de datos
               entidadDatos = new GarbetraSISDBEntities();
                // Busqueda del dato en la base de datos
               resultado = entidadDatos.Usuarios.Where(c => c.eMail == loginEmail).FirstOrDefault();

            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de ConsultarUsuario " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return resultado;
        }

        public static List<OpcionMenu> ConsultarOpcionMenuGrupo(String emailUsuario)
        {
            List<OpcionMenu> resultado = new List<OpcionMenu>();
            try
            {                
                Dictionary<string, object> parametros = new Dictionary<string, object>();
                //Le asigno al parametro @pEmail el valor contenido en emailUsuario
                parametros.Add("@pEmail", emailUsuario);
                //Invoco el sp q devuelve las opciones de menu en base al email del usuario q recibe  
                DataTable OpcionMenudet = AccesoSQL.EjecutarSP("spGarbetraSIS_ObtenerPermisosOpcionMenuGrupo", parametros);
                
                // Only NombreOpcion is read; the other OpcionMenu members keep their defaults. A
                // NULL name becomes an empty string, since DBNull.ToString() returns one.
                foreach (DataRow drOpcionesMenu in OpcionMenudet.Rows)
                    {
                        OpcionMenu opcionBarraP = new OpcionMenu();
                        opcionBarraP.NombreOpcion = drOpcionesMenu["NombreOpcion"].ToString();
                        resultado.Add(opcionBarraP);
                    }

            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de ConsultarOpcionMenuGrupo " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Calls the same procedure with the same mapping as ConsultarOpcionMenuGrupo, so both
        /// return the same list for the same email.
        /// </summary>
        public static List<OpcionMenu> ConsultarGrupoUsuario(String emailUsuario)
        {
            List<OpcionMenu> resultado = new List<OpcionMenu>();
            try
            {
                Dictionary<string, object> parametros = new Dictionary<string, object>();
                //Le asigno al parametro @pEmail el valor contenido en emailUsuario
                parametros.Add("@pEmail", emailUsuario);
                //Invoco el sp q devuelve las opciones de menu en base al email del usuario q recibe  
                DataTable OpcionMenudet = AccesoSQL.EjecutarSP("spGarbetraSIS_ObtenerPermisosOpcionMenuGrupo", parametros);

                foreach (DataRow drOpcionesMenu in OpcionMenudet.Rows)
                {
                    OpcionMenu opcionBarraP = new OpcionMenu();
                    opcionBarraP.NombreOpcion = drOpcionesMenu["NombreOpcion"].ToString();
                    resultado.Add(opcionBarraP);
                }

            }
            catch (Exception ex)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo consultar de ConsultarOpcionMenuGrupo " + ex.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                throw new Exception(ex.Message);
            }
            return resultado;
        }
        
    }
}
