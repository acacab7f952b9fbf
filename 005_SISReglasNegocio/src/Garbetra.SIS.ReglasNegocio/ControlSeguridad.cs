/*
 * Keeps a client's licence state in a local SQL Server database and gathers the hardware facts
 * used to identify the machine. RegistroCliente, the connection string and the two hardware
 * holders are shared state. The hardware methods fill InfoProcesador and InfoControladorDisco, and
 * the machine name they set is later written into the Registro row.
 * ActualizarRegistroClienteLocal, ActualizarTablasControl and ActualizarEstructurasSIS copy
 * licence data, control tables and versioned database objects from RegistroCliente into the local
 * database, encrypting several values with EncryptByPassPhrase. The bitácora methods form a cycle:
 * GenerarTablaTMPDatosBitacoraLocal builds a numbered work table, ExtraerTMPDatosBitacoraLocal
 * reads it in packages, and ActualizarDatosBitacoraLocal marks sent rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Management;
using System.Net;
using Garbetra.SIS.ReglasNegocio.Model;

namespace Garbetra.SIS.ReglasNegocio
{
    /// <summary>
    /// Instances carry state between calls. The hardware methods overwrite InfoProcesador and
    /// InfoControladorDisco, and the database methods read StringConexionCtrlGarbetra and
    /// RegistroCliente at call time, so those properties must be set before the methods that use
    /// them run.
    /// </summary>
    public class ControlSeguridad
    {
        #region *   propiedades       *
        /// <summary>
        /// Disk and machine data. Within this class it is filled by ObtenerCodigoIdentificacion
        /// (model, machine name, serial, signature) or by ObtenerCodigoIdentificacionPLUS (machine
        /// name, with serial and signature cleared). NombreEquipo is read by
        /// ActualizarRegistroClienteLocal for the Servidor column and by ActualizarTablasControl
        /// for its log lines, so run one of the hardware methods first if that column should hold
        /// the current machine name.
        /// </summary>
        public ControladorDiscoPC InfoControladorDisco { get; set; }
        /// <summary>
        /// Processor data (identifier, name, description, BIOS serial) overwritten by the two
        /// hardware methods; each of them uses IdProcesador as the first part of the identifier it
        /// returns.
        /// </summary>
        public ProcesadorPC InfoProcesador { get; set; }
        /// <summary>
        /// Connection string for the local control database. Every database method opens against
        /// it, and the parameterless constructor leaves it null, so it must be assigned before any
        /// of those methods runs.
        /// </summary>
        public String StringConexionCtrlGarbetra { get; set; }
        /// <summary>
        /// Client and licence data. ActualizarRegistroClienteLocal, ActualizarTablasControl and the
        /// rules step of ActualizarEstructurasSIS dereference it and its Licencia, Condicion and
        /// list members without null checks, so they need it fully filled.
        /// EnvioNotificacionEjecucionAgenteSIS instead takes its own argument.
        /// </summary>
        public RegistroClienteCentralModel RegistroCliente { get; set; }
        #endregion      

        #region *   Constructor       *
        /// <summary>
        /// Creates only the hardware holders; the connection string and client data stay null. That
        /// is enough for the hardware, IP and XML helpers.
        /// </summary>
        public ControlSeguridad()
        {
            InfoControladorDisco = new ControladorDiscoPC();
            InfoProcesador = new ProcesadorPC();
        }

        /// <summary>
        /// Enough for methods that use only the connection, such as the Nit and IdLicencia lookups
        /// and the bitácora cycle; RegistroCliente stays null.
        /// </summary>
        public ControlSeguridad(String cadenaConexionCtrlGarbetra)
        {
            InfoControladorDisco = new ControladorDiscoPC();
            InfoProcesador = new ProcesadorPC();
            StringConexionCtrlGarbetra = cadenaConexionCtrlGarbetra;
        }

        /// <summary>
        /// The full set-up needed by the methods that write licence data, control tables or
        /// validation rules.
        /// </summary>
        public ControlSeguridad(String cadenaConexionCtrlGarbetra, RegistroClienteCentralModel regCliente)
        {
            InfoControladorDisco = new ControladorDiscoPC();
            InfoProcesador = new ProcesadorPC();
            StringConexionCtrlGarbetra = cadenaConexionCtrlGarbetra;
            RegistroCliente = regCliente;
        }


        #endregion

        #region *   Métodos Publicos   *


        /// <summary>
        /// Writes the licence state into Registro through five separate AccesoSQL calls, with no
        /// transaction opened here: the plain upsert, then the encrypted DataKey, UltimaFechaReg
        /// and CUIDO, DataKey2 and DataKey3 values. If a later call throws, the earlier writes
        /// remain. Only the first call can create a Registro row, because every later statement is
        /// an UPDATE without WHERE that changes all rows and inserts none.
        /// </summary>
        public void ActualizarRegistroClienteLocal()
        { 

            String strQuery; 
            DataTable idLicencia;
            System.Collections.Generic.Dictionary<string, object> dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>(); 

            // Upsert decided by row count. An empty Registro gets one inserted row with Clave set
            // to an empty string. Otherwise every existing row is overwritten, since the UPDATE
            // has no WHERE, and Clave keeps its old value.
            strQuery = @"If (Select Count(0) From Registro) = 0 " +
                        @"    Begin " +
                        @"        Insert Into Registro " +
                        @"        ( " +
                        @"            Nit, Nombre, Direccion, Ciudad, Tel, DirWEB, Clave, " +
                        @"            NumeroLicencia, EsLicenciaValida, MensajeLicencia, " +
                        @"            UltimaFechaValidacion, Servidor,NombreLicencia " +
                        @"        ) " +
                        @"        Values " +
                        @"        ( " +
                        @"            @pNit,@pNombre, @pDireccion, @pCiudad, @pTel, @pDirWEB, '', " +
                        @"            @pNumeroLicencia, @pEsLicenciaValida, @pMensajeLicencia, " +
                        @"            @pUltimaFechaValidacion, @pNombreEquipo,@pTipoLicencia " +
                        @"        ) " +
                        @"    End " +
                        @"Else " +
                        @"    Begin " +
                        @"        Update Registro " +
                        @"        Set Nit                = @pNit, " +
                        @"            Nombre             = @pNombre, " +
                        @"            Direccion          = @pDireccion, " +
                        @"            Ciudad             = @pCiudad, " +
                        @"            Tel                = @pTel, " +
                        @"            DirWEB             = @pDirWEB, " +
                        @"            NumeroLicencia     = @pNumeroLicencia, " +
                        @"            EsLicenciaValida   = @pEsLicenciaValida, " +
                        @"            MensajeLicencia    = @pMensajeLicencia, " +
                        @"            UltimaFechaValidacion = @pUltimaFechaValidacion, " +
                        @"            Servidor           = @pNombreEquipo, " +
                        @"            NombreLicencia     = @pTipoLicencia " +
                        @"    End ";

            // The tax id and check digit are joined with a dash only when DV is not the empty
            // string. For IdTributario '123 ' and DV '4' the value is '123-4'. An empty DV leaves
            // the untrimmed IdTributario as the Nit.
            String nit = RegistroCliente.IdTributario;
            if (RegistroCliente.DV != string.Empty)
            {
                nit = nit.Trim() + "-" + RegistroCliente.DV.Trim();
            }

            dicParametrosLocal.Add("@pNit",nit);
            dicParametrosLocal.Add("@pNombre",RegistroCliente.Nombre);
            dicParametrosLocal.Add("@pDireccion", RegistroCliente.Direccion);
            // City is limited to 15 characters: a longer name is trimmed, then cut to its first
            // 15, while a shorter one is only trimmed.
            if (RegistroCliente.NombreCiudad.Length > 15)
                dicParametrosLocal.Add("@pCiudad", RegistroCliente.NombreCiudad.Trim().Substring(0,15));
            else
                dicParametrosLocal.Add("@pCiudad", RegistroCliente.NombreCiudad.Trim());

            // Telephone gets the same 15-character limit, but the long case is cut without
            // trimming, so leading spaces count toward the 15.
            if (RegistroCliente.Telefono.Length > 15)
                dicParametrosLocal.Add("@pTel", RegistroCliente.Telefono.Substring(0,15));
            else
                dicParametrosLocal.Add("@pTel", RegistroCliente.Telefono.Trim());

            dicParametrosLocal.Add("@pDirWEB", RegistroCliente.PaginaWEB);

            dicParametrosLocal.Add("@pNumeroLicencia", RegistroCliente.Licencia.NumeroLicencia);

            dicParametrosLocal.Add("@pEsLicenciaValida", RegistroCliente.Licencia.EsValida);
            // The licence message is kept to at most 250 characters. Longer text is cut to its
            // first 250 characters without trimming; shorter text is trimmed.
            if (RegistroCliente.Licencia.Mensaje.Length > 250)
                dicParametrosLocal.Add("@pMensajeLicencia", RegistroCliente.Licencia.Mensaje.Substring(0,250));
            else
                dicParametrosLocal.Add("@pMensajeLicencia", RegistroCliente.Licencia.Mensaje.Trim());

            // UltimaFechaValidacion takes the local clock of this machine at the moment of the
            // call, not the database server's time.
            dicParametrosLocal.Add("@pUltimaFechaValidacion", DateTime.Now);
            // Servidor receives whatever NombreEquipo the hardware holder has at this moment;
            // within this class it is set only by the two hardware-identification methods.
            dicParametrosLocal.Add("@pNombreEquipo", InfoControladorDisco.NombreEquipo);
            // NombreLicencia joins the type code and type name with a dash; for example, code 2
            // and name 'Anual' give '2-Anual'.
            dicParametrosLocal.Add("@pTipoLicencia", RegistroCliente.Licencia.CodigoTipoLicencia + "-" + RegistroCliente.Licencia.TipoLicencia);

            Utilidades.EscribirArchivoSeguimiento("Va Actualizar tabla de Registro en servidor LOCAL con nombre licencia " + RegistroCliente.Nombre, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");

            // The returned table is not used. This call runs first because the statements below
            // only update an existing row.
            idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, this.StringConexionCtrlGarbetra);

            Utilidades.EscribirArchivoSeguimiento("Se actualizo correctamente tabla Registro en servidor LOCAL: " + RegistroCliente.Nombre, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
             
            // Encrypts the licence-condition XML into DataKey. Every encrypted statement in this
            // class builds its passphrase the same way. A table variable gets one row whose
            // UNIQUEIDENTIFIER defaults to NEWSEQUENTIALID(), and the computed column renders it
            // as 36 characters. The six two-character slices at positions 25 to 36, the GUID's
            // last group, are then joined with fixed fragments. The passphrase is made inside each
            // batch, and the cipher is written to every Registro row. Here the text variable is
            // VARCHAR(MAX), so the XML is not shortened.
            strQuery = @" DECLARE @tblSegur TABLE 										    	
						        (											
							        idKEY UNIQUEIDENTIFIER DEFAULT newsequentialid()		    	
							        ,mVarData AS cast(idKEY AS CHAR(36))					    	
						        )											
						        INSERT INTO @tblSegur DEFAULT						    
						        VALUES;												
						        DECLARE @passEncript VARCHAR(Max)					
						        SELECT @passEncript = 							
								        ( 								    	
									        substring(mVarData,25,2) + '03ar' +				    	
									        substring(mVarData,27,2) + 'yñs'  + 			    	
									        substring(mVarData,29,2) + 					
									        substring(mVarData,31,2) + 'ñi'  +			    	
									        substring(mVarData,33,2) + '4jx' +			    	
									        substring(mVarData,35,2)						    
								        ) 								
						        FROM @tblSegur											
						        DECLARE @CypherText VARBINARY(Max)					
						        DECLARE @TextEncript  VARCHAR(Max)					
						        SET @TextEncript = @pCondicionXML         			
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	
						        Update Registro Set DataKey = @CypherText 			   ";

            // A new dictionary for each statement, so only the parameters that batch declares are
            // sent.
            dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
            // When there is no XML the parameter is sent as DBNull, so the batch receives NULL as
            // the text to encrypt.
            if (RegistroCliente.Licencia.XMLCondicionLicencia != null)
                dicParametrosLocal.Add("@pCondicionXML", RegistroCliente.Licencia.XMLCondicionLicencia);
            else
                dicParametrosLocal.Add("@pCondicionXML", System.DBNull.Value);

            Utilidades.EscribirArchivoSeguimiento("Actualizar XML de condicion en DataKey ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");

            idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, this.StringConexionCtrlGarbetra);

            Utilidades.EscribirArchivoSeguimiento("Se Actualiza correctamente XML de condicion en DataKey: \n " + RegistroCliente.Licencia.XMLCondicionLicencia, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 

            // Encrypts today's date into UltimaFechaReg and the identification code into CUIDO,
            // both with one passphrase made in this batch. @TextEncript is VARCHAR(25), so T-SQL
            // silently cuts any value longer than 25 characters before encrypting it. The other
            // single-value encryptions in this class share that limit.
            strQuery = @" DECLARE @tblSegur TABLE 										    	                 
						        (											                
							        idKEY UNIQUEIDENTIFIER DEFAULT newsequentialid()		    	            
							        ,mVarData AS cast(idKEY AS CHAR(36))					    	            
						        )											                
						        INSERT INTO @tblSegur DEFAULT						                  
						        VALUES;												                
						        DECLARE @passEncript VARCHAR(128)					                
						        SELECT @passEncript = 							                
								        ( 								    	                
									        substring(mVarData,25,2) + '03ar' +				                
									        substring(mVarData,27,2) + 'yñs'  + 			                
									        substring(mVarData,29,2) + 					                
									        substring(mVarData,31,2) + 'ñi'  +			                
									        substring(mVarData,33,2) + '4jx' +			                
									        substring(mVarData,35,2)						                     
								        ) 								                
						        FROM @tblSegur											                
						        DECLARE @CypherText VARBINARY(200)					                
						        DECLARE @TextEncript  VARCHAR(25)					                
						        SET @TextEncript = @pFechaActualizacion    			                  
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	  
						        Update Registro Set UltimaFechaReg = @CypherText 			              
						        SET @TextEncript = @pCodigoIdentifica			                      
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	  
						        Update Registro Set CUIDO = @CypherText 			                     ";


            // Date text in yyyyMMdd form from the local clock: month 3 and day 7 are padded to
            // '03' and '07', so the result is the four-digit year followed by '0307'.
            String ultimaFechaValidacion = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') +
                                           DateTime.Now.Day.ToString().PadLeft(2, '0');
            dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
            dicParametrosLocal.Add("@pFechaActualizacion", ultimaFechaValidacion);
            // Only a valid licence stores its hardware identification code in CUIDO. An invalid
            // one stores the encryption of an empty string, which still replaces any earlier code.
            if (RegistroCliente.Licencia.EsValida)
                dicParametrosLocal.Add("@pCodigoIdentifica", RegistroCliente.Licencia.Identificacion.CodigoIdentificacion);
            else
                dicParametrosLocal.Add("@pCodigoIdentifica", string.Empty);

            Utilidades.EscribirArchivoSeguimiento("Actualizar fecha de registro UltimaFechaReg ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");

            idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, this.StringConexionCtrlGarbetra);

            Utilidades.EscribirArchivoSeguimiento(("Se actualizo Ultima Fecha de Registro en servidor LOCAL: " + ultimaFechaValidacion), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 

            // The CASE writes the cipher into DataKey2 only when the date parameter is not NULL
            // and writes NULL otherwise, so passing DBNull clears the column.
            strQuery = @" DECLARE @tblSegur TABLE 										    	
						        (											
							        idKEY UNIQUEIDENTIFIER DEFAULT newsequentialid()		    	
							        ,mVarData AS cast(idKEY AS CHAR(36))					    	
						        )											
						        INSERT INTO @tblSegur DEFAULT						                    
						        VALUES;												
						        DECLARE @passEncript VARCHAR(128)					
						        SELECT @passEncript = 							
								        ( 								    	
									        substring(mVarData,25,2) + '03ar' +				    	
									        substring(mVarData,27,2) + 'yñs'  + 			    	
									        substring(mVarData,29,2) + 					
									        substring(mVarData,31,2) + 'ñi'  +			    	
									        substring(mVarData,33,2) + '4jx' +			    	
									        substring(mVarData,35,2)						    
								        ) 								
						        FROM @tblSegur											
						        DECLARE @CypherText VARBINARY(200)					
						        DECLARE @TextEncript  VARCHAR(25)					
						        SET @TextEncript = @pFechaActualKey2    		    	
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	
						        Update Registro Set DataKey2 = Case When @pFechaActualKey2 Is Not Null Then  @CypherText Else Null End 	";

            // Same yyyyMMdd form as ultimaFechaValidacion, read from the clock again.
            String fechaActual = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0'); 
            dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
            // Valid licence: DBNull, which clears DataKey2 through the CASE above. Invalid
            // licence: today's date, to be encrypted into DataKey2.
            if (RegistroCliente.Licencia.EsValida)
                dicParametrosLocal.Add("pFechaActualKey2", System.DBNull.Value); 
            else
                dicParametrosLocal.Add("pFechaActualKey2", fechaActual); 
             
            // Three cases. Invalid and not demo: DataKey2 is written only while it is NULL, so the
            // first day seen invalid is kept on later runs. Valid: the statement always runs and
            // clears DataKey2. Invalid demo: the statement always runs and overwrites DataKey2
            // with today's date on every call.
            if ( !RegistroCliente.Licencia.EsValida && !RegistroCliente.Licencia.EsDemo) 
            {
                // Returns one row with the bit EsNull. When Registro has no rows, the scalar
                // subquery yields NULL and EsNull is 1.
                var strSqlControl = @" If(Select DataKey2 From Registro) Is Null " +
                                    @"     Select CAST(1 As bit ) As EsNull " +
                                    @"     Else " +
                                    @"                                               Select CAST(0 As bit) As EsNull ";

                Utilidades.EscribirArchivoSeguimiento("Actualizar fecha CONTROL de registro FechaActual", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                idLicencia = AccesoSQL.EjecutarQuery(strSqlControl, null, this.StringConexionCtrlGarbetra);
                // Rows[0] is present because both branches of the IF select exactly one row.
                var esNull = Convert.ToBoolean(idLicencia.Rows[0]["EsNull"]);
                if (esNull)
                { 
                    Utilidades.EscribirArchivoSeguimiento("Actualizar fecha CONTROL de registro FechaActual (VACIA)", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                    idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, this.StringConexionCtrlGarbetra); 
                    Utilidades.EscribirArchivoSeguimiento(("Se actualizo Ultima Fecha de control Registro VACIA en servidor LOCAL: " + fechaActual), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                } 
            }
            else 
            {
                Utilidades.EscribirArchivoSeguimiento("Actualizar fecha CONTROL de registro FechaActual", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, this.StringConexionCtrlGarbetra); 
                Utilidades.EscribirArchivoSeguimiento(("Se actualizo Ultima Fecha de control Registro en servidor LOCAL: " + fechaActual), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
            }

            // Stores the number of validation rules, as text, encrypted into DataKey3; this step
            // runs on every call whatever the licence state.
            strQuery = @" DECLARE @tblSegur TABLE 										    	
						        (											
							        idKEY UNIQUEIDENTIFIER DEFAULT newsequentialid()		    	
							        ,mVarData AS cast(idKEY AS CHAR(36))					    	
						        )											
						        INSERT INTO @tblSegur DEFAULT						                    
						        VALUES;												
						        DECLARE @passEncript VARCHAR(128)					
						        SELECT @passEncript = 							
								        ( 								    	
									        substring(mVarData,25,2) + '03ar' +				    	
									        substring(mVarData,27,2) + 'yñs'  + 			    	
									        substring(mVarData,29,2) + 					
									        substring(mVarData,31,2) + 'ñi'  +			    	
									        substring(mVarData,33,2) + '4jx' +			    	
									        substring(mVarData,35,2)						    
								        ) 								
						        FROM @tblSegur											
						        DECLARE @CypherText VARBINARY(200)					
						        DECLARE @TextEncript  VARCHAR(25)					
						        SET @TextEncript = @pFechaActualKey3    		    	
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	
						        Update Registro Set DataKey3 = @CypherText";
            dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
            // A list of 12 rules is stored as the text '12'. ListadoReglasValidacion must not be
            // null here.
            dicParametrosLocal.Add("pFechaActualKey3", RegistroCliente.Licencia.ListadoReglasValidacion.Count.ToString()); 
            Utilidades.EscribirArchivoSeguimiento("Actualizar Total reglas de validacion", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
            idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, this.StringConexionCtrlGarbetra);
        }

        /// <summary>
        /// Returns the Nit of the first Registro row, or an empty string when the table does not
        /// exist or holds no rows.
        /// </summary>
        public String ObtenerNitRegistroLocal()
        {
            var tmpNit = "";
            DataTable idLicencia;
            // The existence check against sys.tables keeps the query from failing on a database
            // without a Registro table; in that case one row with an empty Nit comes back.
            var strQuery = @"If Exists(Select Name From Sys.tables Where Name = 'REGISTRO')
                            Select Top 1 Nit From Registro 
                            Else 
                              Select '' As Nit ";
            Utilidades.EscribirArchivoSeguimiento("Buscar nit en tabla de registro: ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 

            idLicencia = AccesoSQL.EjecutarQuery(strQuery, null, StringConexionCtrlGarbetra);
            // TOP 1 gives zero or one row. Zero rows, from an empty Registro, leave tmpNit as ''.
            // A NULL Nit also becomes '' through DBNull's ToString.
            if (idLicencia.Rows.Count == 1)
            {
                tmpNit = idLicencia.Rows[0]["Nit"].ToString();
            }
            Utilidades.EscribirArchivoSeguimiento("Extrajo nit : (" + tmpNit + ")", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
            return tmpNit;
        }
        /// <summary>
        /// Same pattern as ObtenerNitRegistroLocal, but for the IdLicencia column: '' when the
        /// table is missing or empty, otherwise the text of the first row's value.
        /// </summary>
        public String ObtenerIdLicenciaRegistroLocal()
        {
            var tmpIdLicencia = "";
            DataTable idLicencia;
            var strQuery = @"If Exists(Select Name From Sys.tables Where Name = 'REGISTRO')
                            Select Top 1 IdLicencia From Registro 
                            Else 
                              Select '' As IdLicencia ";
            Utilidades.EscribirArchivoSeguimiento("Buscar IdLicencia en tabla de registro: ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 

            idLicencia = AccesoSQL.EjecutarQuery(strQuery, null, StringConexionCtrlGarbetra);
            if (idLicencia.Rows.Count == 1)
            {
                tmpIdLicencia = idLicencia.Rows[0]["IdLicencia"].ToString();
            }
            Utilidades.EscribirArchivoSeguimiento("Extrajo IdLicencia : (" + tmpIdLicencia + ")", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
            return tmpIdLicencia;
        }
        /// <summary>
        /// Rebuilds the encrypted control tables Ctrl01, Ctrl02, Ctrl04 and Ctrl10 from
        /// RegistroCliente.Licencia inside one transaction. Either all deletes and inserts are kept
        /// or, on any exception, all are rolled back. Ctrl08 is emptied and gets no new rows here.
        /// </summary>
        public void ActualizarTablasControl()
        {
            // Unlike the other methods, this one opens its own connection and passes it, with the
            // transaction, to AccesoSQL, so every statement belongs to that transaction.
            var cn = new SqlConnection(StringConexionCtrlGarbetra);
            cn.Open();
            // The transaction uses ReadUncommitted isolation and is committed or rolled back
            // before the connection is closed in the finally block.
            SqlTransaction transaction = cn.BeginTransaction(IsolationLevel.ReadUncommitted);
            Utilidades.EscribirArchivoSeguimiento("Comienza transaccion proceso de actualizar tablas de control. ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  
            try
            {
                //Borrar las tablas de control
                String strQuery = @"Delete From Ctrl01;Delete From Ctrl02; Delete From Ctrl04; Delete From Ctrl08; Delete From Ctrl10";

                // The deletes come first so the inserts below start from empty tables; without
                // them each call would add rows beside the old ones.
                DataTable idLicencia = AccesoSQL.EjecutarQuery(strQuery, null, cn, transaction);
                Utilidades.EscribirArchivoSeguimiento("Elimino tablas de control en servidor Local para: " + InfoControladorDisco.NombreEquipo, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  

                //Insertar los registros en la tabla de control 02
                String strFechaSegCtrl2 = RegistroCliente.Licencia.Condicion.FechaVencimientoClave.Year.ToString() +
                                          RegistroCliente.Licencia.Condicion.FechaVencimientoClave.Month.ToString().PadLeft(2, '0') +
                                          RegistroCliente.Licencia.Condicion.FechaVencimientoClave.Day.ToString().PadLeft(2, '0');


                // Ctrl02 gets one row: the licence condition's key expiry date in yyyyMMdd form,
                // encrypted with a passphrase made in this batch.
                strQuery = @" DECLARE @tblSegur TABLE 										  
						        (											
							        idKEY UNIQUEIDENTIFIER DEFAULT newsequentialid()		     	
							        ,mVarData AS cast(idKEY AS CHAR(36))					     	
						        )											
						        INSERT INTO @tblSegur DEFAULT						              
						        VALUES;												
						        DECLARE @passEncript VARCHAR(128)					
						        SELECT @passEncript = 							
								        ( 								     	
									        substring(mVarData,25,2) + '03ar' +				     	
									        substring(mVarData,27,2) + 'yñs'  + 			     	
									        substring(mVarData,29,2) + 					
									        substring(mVarData,31,2) + 'ñi'  +			     	
									        substring(mVarData,33,2) + '4jx' +			     	
									        substring(mVarData,35,2)						     
								        ) 								
						        FROM @tblSegur											
						        DECLARE @CypherText VARBINARY(200)					
						        DECLARE @TextEncript  VARCHAR(25)					
						        SET @TextEncript = @pfechaControl                     	
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	
						        Insert Into Ctrl02 (PLUS) values (@CypherText)									";

                Dictionary<string, object> dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
                // The expiry date text is padded like the other date texts, so month 3 and day 7
                // become '03' and '07' after the year.
                dicParametrosLocal.Add("@pfechaControl", strFechaSegCtrl2);

                idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, cn, transaction);
                Utilidades.EscribirArchivoSeguimiento("Actualizo tablas de control 02 en servidor Local para: " + InfoControladorDisco.NombreEquipo, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  

                //Insertar los registros en la tabla de control 01
                foreach (ModuloLicenciaModel datoModulo in RegistroCliente.Licencia.Condicion.ListadoModulo)
                {
                    // Ctrl01 gets one row per licensed module: the encrypted module code joined
                    // with the condition version, plus the module's user count unencrypted. An
                    // empty module list leaves Ctrl01 empty.
                    strQuery = @" DECLARE @tblSegur TABLE 										  
						        (											
							        idKEY UNIQUEIDENTIFIER DEFAULT newsequentialid()		     	
							        ,mVarData AS cast(idKEY AS CHAR(36))					     	
						        )											
						        INSERT INTO @tblSegur DEFAULT						              
						        VALUES;												
						        DECLARE @passEncript VARCHAR(128)					
						        SELECT @passEncript = 							
								        ( 								     	
									        substring(mVarData,25,2) + '03ar' +				     	
									        substring(mVarData,27,2) + 'yñs'  + 			     	
									        substring(mVarData,29,2) + 					
									        substring(mVarData,31,2) + 'ñi'  +			     	
									        substring(mVarData,33,2) + '4jx' +			     	
									        substring(mVarData,35,2)						     
								        ) 								
						        FROM @tblSegur											
						        DECLARE @CypherText VARBINARY(200)					
						        DECLARE @TextEncript  VARCHAR(25)					
						        SET @TextEncript = @pModulo                           	
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	
						        Insert Into Ctrl01 (PLUS,NumeroUsuario) values (@CypherText,@pTotalUsuario)		   ";

                    dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
                    // Code and version are joined as text with no separator: module 5 with version
                    // 3 gives '53', and module 12 with version 1 gives '121'.
                    dicParametrosLocal.Add("@pModulo", datoModulo.CodigoModulo.ToString() + RegistroCliente.Licencia.Condicion.Version.ToString());
                    dicParametrosLocal.Add("@pTotalUsuario", datoModulo.TotalUsuario);

                    idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, cn, transaction);
                }
                Utilidades.EscribirArchivoSeguimiento("Actualizo tablas de control 01 en servidor Local para: " + InfoControladorDisco.NombreEquipo, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  

                //Tabla de control4
                //Insertar los registros en la tabla de control 04
                String strSillasRemota = RegistroCliente.Licencia.Condicion.SillasRemotas.ToString();
                // Ctrl04 gets one row: the condition's remote-seat count as text (for example 3
                // gives '3'), encrypted.
                strQuery = @" DECLARE @tblSegur TABLE 										  
						        (											
							        idKEY UNIQUEIDENTIFIER DEFAULT newsequentialid()		     	
							        ,mVarData AS cast(idKEY AS CHAR(36))					     	
						        )											
						        INSERT INTO @tblSegur DEFAULT						              
						        VALUES;												
						        DECLARE @passEncript VARCHAR(128)					
						        SELECT @passEncript = 							
								        ( 								     	
									        substring(mVarData,25,2) + '03ar' +				     	
									        substring(mVarData,27,2) + 'yñs'  + 			     	
									        substring(mVarData,29,2) + 					
									        substring(mVarData,31,2) + 'ñi'  +			     	
									        substring(mVarData,33,2) + '4jx' +			     	
									        substring(mVarData,35,2)						     
								        ) 								
						        FROM @tblSegur											
						        DECLARE @CypherText VARBINARY(200)					
						        DECLARE @TextEncript  VARCHAR(25)					
						        SET @TextEncript = @psillasRemotas                     	
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	
						        Insert Into Ctrl04 (PLUS) values (@CypherText)			";

                dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
                dicParametrosLocal.Add("@psillasRemotas", strSillasRemota);

                idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, cn, transaction);
                Utilidades.EscribirArchivoSeguimiento("Actualizo tablas de control 04 en servidor Local para: " + InfoControladorDisco.NombreEquipo, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  

                //Insertar los registros en la tabla de control 10
                strQuery = @" DECLARE @tblSegur TABLE 										  
						        (											
							        idKEY UNIQUEIDENTIFIER DEFAULT newsequentialid()		     	
							        ,mVarData AS cast(idKEY AS CHAR(36))					     	
						        )											
						        INSERT INTO @tblSegur DEFAULT						              
						        VALUES;												
						        DECLARE @passEncript VARCHAR(128)					
						        SELECT @passEncript = 							
								        ( 								     	
									        substring(mVarData,25,2) + '03ar' +				     	
									        substring(mVarData,27,2) + 'yñs'  + 			     	
									        substring(mVarData,29,2) + 					
									        substring(mVarData,31,2) + 'ñi'  +			     	
									        substring(mVarData,33,2) + '4jx' +			     	
									        substring(mVarData,35,2)						     
								        ) 								
						        FROM @tblSegur											
						        DECLARE @CypherText VARBINARY(200)					
						        DECLARE @TextEncript  VARCHAR(25)					
						        SET @TextEncript = @pTipoLicencia                    	
						        SET @CypherText = EncryptByPassPhrase(@passEncript, @TextEncript)	
						        Insert Into Ctrl10 (PLUS) values (@CypherText)										";

                // Ctrl10 gets one row holding the encrypted licence type code.
                dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
                dicParametrosLocal.Add("@pTipoLicencia", RegistroCliente.Licencia.CodigoTipoLicencia);

                idLicencia = AccesoSQL.EjecutarQuery(strQuery, dicParametrosLocal, cn, transaction);  
                Utilidades.EscribirArchivoSeguimiento("Actualizo tablas de control 10 en servidor Local para: " + InfoControladorDisco.NombreEquipo, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");

                //Commit a los cambios
                transaction.Commit();



            }
            catch (Exception e)
            {
                // Any failure in the deletes or inserts undoes the whole set and logs the full
                // exception. The method then throws a new Exception carrying only the message, so
                // callers lose the original type and stack trace.
                transaction.Rollback();
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo ActualizarTablasControl: " + e.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  
                throw new Exception(e.Message);
            }
            finally
            {
                // Runs on both paths, after the commit or after the rollback and rethrow.
                cn.Close();
            }



        }



        /// <summary>
        /// Brings database objects and validation rules up to the versions in the given list and in
        /// RegistroCliente, in three passes. First the base-structure procedure alone, then every
        /// listed object by stored version, then every validation rule. The passes drop and
        /// recreate objects through separate AccesoSQL calls with no transaction opened here, so a
        /// failure midway leaves earlier objects already replaced.
        /// </summary>
        public void ActualizarEstructurasSIS(List<SemillaEstructuraSISModel> listadoEstructura)
        {

            // First pass: only the base-structure procedure entry is handled, so it is recreated
            // and executed before any other object is checked.
            foreach (SemillaEstructuraSISModel estructura in listadoEstructura)
            {

                String nombreSP = "spGarbetraSIS_EstructurasBase";
                // The match ignores surrounding spaces and letter case in the listed name.
                if (estructura.NombreObjeto.Trim().ToUpper() == nombreSP.ToUpper())
                { 
                     Dictionary<String, Object> dicParametrosLocal = new Dictionary<string, object>();
                     dicParametrosLocal.Add("@pNombreObjeto", estructura.NombreObjeto);
                     dicParametrosLocal.Add("@pTipoObjeto", estructura.TipoObjeto);
                     Boolean registroFaltante = false; 
                     // Checks whether the SemillaEstructuraSIS table exists. OBJECT_ID gives NULL
                     // for a missing table, so the scalar subquery returns one row holding NULL.
                     String strQueryEjecucion = @" Select 	(SELECT Name FROM sys.objects WHERE object_id = OBJECT_ID('SemillaEstructuraSIS')) As TablaSemilla ";

                     Utilidades.EscribirArchivoSeguimiento("Validando tabla de semilla estructura base 1: (" + estructura.TipoObjeto + ") " + estructura.NombreObjeto, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                     DataTable tDatos = AccesoSQL.EjecutarQuery(strQueryEjecucion, null, StringConexionCtrlGarbetra);
                     // Without the version table nothing can be compared, so the base procedure is
                     // treated as missing.
                     if (tDatos.Rows[0]["TablaSemilla"] == DBNull.Value)
                     {
                         registroFaltante = true;
                     }
                     else
                     {
                         /// ----------------------------------- ///
                         /// Validamos la version del objeto 
                         /// ----------------------------------- ///
                         //Nombre del objeto que valida version
                         strQueryEjecucion = @" Select       (Select Version  From SemillaEstructuraSIS Where NombreObjeto = 'spGarbetraSIS_EstructurasBase') As VersionObjeto ";
                         Utilidades.EscribirArchivoSeguimiento("Validando version semilla estructura base 2: (" + estructura.TipoObjeto + ") " + estructura.NombreObjeto, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                         DataTable tDatosObjeto = AccesoSQL.EjecutarQuery(strQueryEjecucion, null, StringConexionCtrlGarbetra);
                         // A missing version row makes the subquery NULL. That, or a stored
                         // version different from the listed one (for example 3 stored, 4 listed),
                         // forces a rebuild. Only inequality is tested, so a lower listed version
                         // also causes a rebuild.
                         if (tDatosObjeto.Rows[0]["VersionObjeto"] == DBNull.Value || Convert.ToInt32(tDatosObjeto.Rows[0]["VersionObjeto"]) != estructura.Version)
                         {
                             registroFaltante = true;
                         }
                     }

                     // The rebuild order is: drop if present, run the object's creation script,
                     // then execute the procedure. This pass writes no SemillaEstructuraSIS row;
                     // the second pass compares versions again and records the version.
                     if (registroFaltante)
                        {

                            //Elimanamos primero el objeto y luego lo creamos
                            strQueryEjecucion =
                                @"  If Exists( SELECT * FROM sys.objects
                                            WHERE object_id = OBJECT_ID(@pNombreObjeto) )
                                    Drop " + estructura.TipoObjeto + " " + estructura.NombreObjeto;
                            // The DROP text is built from TipoObjeto and NombreObjeto, so
                            // TipoObjeto must be a T-SQL object keyword such as PROCEDURE, VIEW or
                            // FUNCTION for the statement to parse. The existence test uses the
                            // name parameter.
                            Utilidades.EscribirArchivoSeguimiento("Eliminado objeto Semilla 1: (" + estructura.TipoObjeto + ") " + estructura.NombreObjeto, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                            tDatos = AccesoSQL.EjecutarQuery(strQueryEjecucion, dicParametrosLocal, StringConexionCtrlGarbetra); 

                            Utilidades.EscribirArchivoSeguimiento("Creando objeto Semilla: (" + estructura.TipoObjeto + ") " + estructura.NombreObjeto, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                            // ScritpSQL runs as one batch, so a CREATE PROCEDURE, VIEW or FUNCTION
                            // in it must be the first statement of the script.
                            tDatos = AccesoSQL.EjecutarQuery(estructura.ScritpSQL, null, StringConexionCtrlGarbetra);

                            Utilidades.EscribirArchivoSeguimiento("Ejecutando objeto Semilla spGarbetraSIS_EstructurasBase ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                            var strExecSProc = "Execute spGarbetraSIS_EstructurasBase ";
                            // The base procedure is executed right after it is created; its result
                            // table is not used.
                            var tDatosSP = AccesoSQL.EjecutarQuery(strExecSProc, null, StringConexionCtrlGarbetra);
                        }   
                }
            }

            //Ahora las demas estructuras
            foreach (SemillaEstructuraSISModel estructura in listadoEstructura)
            {
                // Second pass: every listed entry, the base one included, is compared by name with
                // its SemillaEstructuraSIS row.
                Dictionary<String, Object> dicParametrosLocal = new Dictionary<string, object>();
                dicParametrosLocal.Add("@pNombreObjeto", estructura.NombreObjeto);
                dicParametrosLocal.Add("@pTipoObjeto", estructura.TipoObjeto);
                Boolean registroFaltante = false;

                 /// ----------------------------------- ///
                 /// Validamos la version del objeto 
                 /// ----------------------------------- ///
                 Dictionary<String, Object> dicParametrosLocalValida = new Dictionary<string, object>();
                 //Nombre del objeto que valida version
                 var strQueryEjecucion = @" Select Version  From SemillaEstructuraSIS Where NombreObjeto = @pObjetoValida ";
                 Utilidades.EscribirArchivoSeguimiento("Validando version semilla estructura base 3 : (" + estructura.TipoObjeto + ") " + estructura.NombreObjeto, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                 dicParametrosLocalValida.Add("@pObjetoValida", estructura.NombreObjeto);
                 DataTable tDatosObjeto = AccesoSQL.EjecutarQuery(strQueryEjecucion, dicParametrosLocalValida, StringConexionCtrlGarbetra);
                 // No row, or a different version, marks the object for rebuild. If the base entry
                 // was rebuilt in the first pass but its version row still holds the old number,
                 // it is dropped and created again here, though not executed again.
                 if (tDatosObjeto.Rows.Count == 0 || Convert.ToInt32(tDatosObjeto.Rows[0]["Version"]) != estructura.Version)
                 {
                     registroFaltante = true;
                 }

                // Order is drop, create from script, then upsert the version row. If creation
                // throws, the old version row stays, so the object is retried on the next call.
                if (registroFaltante)
                {

                    //Elimanamos primero el objeto y luego lo creamos
                    strQueryEjecucion =
                        @"  If Exists( SELECT * FROM sys.objects
                                    WHERE object_id = OBJECT_ID(@pNombreObjeto) )
                            Drop " + estructura.TipoObjeto + " " + estructura.NombreObjeto;

                    Utilidades.EscribirArchivoSeguimiento("Eliminado objeto Semilla: (" + estructura.TipoObjeto + ") " + estructura.NombreObjeto, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  
                    DataTable tDatos = AccesoSQL.EjecutarQuery(strQueryEjecucion, dicParametrosLocal, StringConexionCtrlGarbetra);

                    Utilidades.EscribirArchivoSeguimiento("Creando objeto Semilla: (" + estructura.TipoObjeto + ") " + estructura.NombreObjeto, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                    tDatos = AccesoSQL.EjecutarQuery(estructura.ScritpSQL, null, StringConexionCtrlGarbetra);

                    // Inserts the version row when the name is new and otherwise updates it.
                    // SemillaEstructuraSIS therefore keeps one row per object name, and later
                    // calls skip objects whose version matches.
                    strQueryEjecucion =
                        @" If Not Exists (Select NombreObjeto From SemillaEstructuraSIS
											Where NombreObjeto = @pNombreObjeto
											)
											Insert Into SemillaEstructuraSIS
												(
													NombreObjeto
													,Tipo
													,Version
													,OrdenEjecucion
                                                    ,CodigoMensaje,MuestraMensaje
													,FechaActualizacion
													,Comentario
												)
												Values
												(
													 @pNombreObjeto
													,@pTipo
													,@pVersion
													,@pOrdenEjecucion
                                                    ,@pCodigoMensaje,@pMuestraMensajeCliente     
													,@pFechaActualizacion
													,@pComentario
												)
											Else
												Update SemillaEstructuraSIS
													Set 
														NombreObjeto	  =	@pNombreObjeto
														,Tipo			  =	@pTipo
														,Version		  =	@pVersion
														,OrdenEjecucion	  =	@pOrdenEjecucion
														,FechaActualizacion	  =	@pFechaActualizacion
														,Comentario			  =	@pComentario
                                                        ,CodigoMensaje        = @pCodigoMensaje
                                                        ,MuestraMensaje       = @pMuestraMensajeCliente  
													Where NombreObjeto = @pNombreObjeto
						";
                    Dictionary<string, object> dicParametros = new System.Collections.Generic.Dictionary<string, object>();
                    dicParametros.Add("@pNombreObjeto", estructura.NombreObjeto);
                    dicParametros.Add("@pTipo", estructura.TipoObjeto);
                    dicParametros.Add("@pVersion", estructura.Version);
                    dicParametros.Add("@pScriptSQL", estructura.ScritpSQL);
                    dicParametros.Add("@pOrdenEjecucion", estructura.OrdenEjecucion);
                    dicParametros.Add("@pFechaActualizacion", estructura.FechaActualizacion);
                    dicParametros.Add("@pComentario", estructura.Comentario);
                    dicParametros.Add("@pCodigoMensaje", estructura.CodigoMensajeValidacion);
                    dicParametros.Add("@pMuestraMensajeCliente", estructura.CodigoMensajeValidacion);

                    Utilidades.EscribirArchivoSeguimiento("Insertando /Actualizando objeto Semilla: (" + estructura.TipoObjeto + ") " + estructura.NombreObjeto, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                    tDatos = AccesoSQL.EjecutarQuery(strQueryEjecucion, dicParametros, StringConexionCtrlGarbetra);

                }
            }


            /*
             * CREACION DE  LAS REGLAS DE VALIDACION
             * */

            //primero borramos la tabla y revisamos si hay o no diferencias
            String strQueryBorrado = @"Delete From ReglasValidacionSIS ";
            // Every rule row is deleted before the loop. The version lookup below then finds a row
            // only for an id already written earlier in this same loop, so in practice each rule's
            // procedure is dropped and recreated, and its row inserted, on every call.
            DataTable tCreaDatos = AccesoSQL.EjecutarQuery(strQueryBorrado, null, StringConexionCtrlGarbetra);


            // One pass per rule in the licence. Rules no longer listed keep their procedures but
            // lose their ReglasValidacionSIS row because of the delete above.
            foreach (ReglasValidacion  regla in RegistroCliente.Licencia.ListadoReglasValidacion)
            {

                //Elimanamos primero el objeto y luego lo creamos
                Dictionary<String, Object> dicParametrosLocalValida = new Dictionary<string, object>();
                dicParametrosLocalValida.Add("@pNombreObjeto", regla.NombreSP);
                Boolean registroFaltante = false;



                //Validar version del procedimiento




                 Dictionary<String, Object> dicParametrosLocal = new Dictionary<string, object>();
                 //Nombre del objeto que valida version
                 var strQueryEjecucion = @" Select VersionSP  From ReglasValidacionSIS Where idReglaValidacion = @pIdRegla ";
                 Utilidades.EscribirArchivoSeguimiento("Validando version reglas de validacion: (" + regla.Nombre + ") " + regla.NombreSP, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                 dicParametrosLocal.Add("@pIdRegla", regla.idReglaValidacion);
                 DataTable tDatosObjeto = AccesoSQL.EjecutarQuery(strQueryEjecucion, dicParametrosLocal, StringConexionCtrlGarbetra);
                 // A row with a matching VersionSP would skip the rebuild; an id with no row, or
                 // with a different VersionSP, is rebuilt.
                 if (tDatosObjeto.Rows.Count ==0 || Convert.ToInt32(tDatosObjeto.Rows[0]["VersionSP"]) != regla.VersionSP)
                 {
                     registroFaltante = true;
                 }



                if (registroFaltante)
                {
                    // Drops the rule's procedure if any object with that name exists; SPValidacion
                    // then recreates it. The procedure name is placed directly into the DROP text.
                    strQueryEjecucion = @"  If Exists( SELECT * FROM sys.objects                                            WHERE object_id = OBJECT_ID(@pNombreObjeto) )       Drop Procedure " + regla.NombreSP;
                    Utilidades.EscribirArchivoSeguimiento("Eliminado regla validacion: " + regla.NombreSP, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");   
                    DataTable tDatos = AccesoSQL.EjecutarQuery(strQueryEjecucion, dicParametrosLocalValida, StringConexionCtrlGarbetra);

                    Utilidades.EscribirArchivoSeguimiento("Creando regla validacion: " + regla.NombreSP, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");   
                    // SPValidacion runs as its own batch and must start with the CREATE PROCEDURE
                    // statement.
                    tDatos = AccesoSQL.EjecutarQuery(regla.SPValidacion, null, StringConexionCtrlGarbetra);


                    // Upsert keyed on idReglaValidacion. NumeroIntento is set to 0 only on insert;
                    // the update branch leaves it unchanged.
                    strQueryEjecucion =
                        @" If Not Exists( Select idReglaValidacion From ReglasValidacionSIS  
				                Where idReglaValidacion = @pidReglaValidacion )	  
		                Insert Into ReglasValidacionSIS
									(
										idReglaValidacion
										, Nombre
										, NombreSP
										, Ejecucion
										, VersionSP
										, CodigoMensaje
										, MuestraMensaje
										, InformativoRangoINI
										, InformativoRangoFIN
										, InformativoMensaje
										, AdvertenciaRangoINI
										, AdvertenciaRangoFIN
										, AdvertenciaMensaje
										, RestrictivoTOPE
										, RestrictivoMensaje
										, NumeroIntento 
										, OrdenEjecucion
									)
									Values
									(
										 @pidReglaValidacion
										,@pNombre
										,@pNombreSP
										,@pEjecucion
										,@pVersionSP
										,@pCodigoMensaje
										,@pMuestraMensaje
										,@pInformativoRangoINI
										,@pInformativoRangoFIN
										,@pInformativoMensaje
										,@pAdvertenciaRangoINI
										,@pAdvertenciaRangoFIN
										,@pAdvertenciaMensaje
										,@pRestrictivoTOPE
										,@pRestrictivoMensaje
										,0                                               ,@pOrdenEjecucion                         
									)
								Else
									Update ReglasValidacionSIS 
										Set idReglaValidacion		= @pidReglaValidacion
											, Nombre				= @pNombre
											, NombreSP				= @pNombreSP
											, Ejecucion				= @pEjecucion
											, VersionSP				= @pVersionSP
											, CodigoMensaje			= @pCodigoMensaje
											, MuestraMensaje		= @pMuestraMensaje
											, InformativoRangoINI	= @pInformativoRangoINI
											, InformativoRangoFIN	= @pInformativoRangoFIN
											, InformativoMensaje	= @pInformativoMensaje
											, AdvertenciaRangoINI	= @pAdvertenciaRangoINI
											, AdvertenciaRangoFIN	= @pAdvertenciaRangoFIN
											, AdvertenciaMensaje	= @pAdvertenciaMensaje
											, RestrictivoTOPE		= @pRestrictivoTOPE
											, RestrictivoMensaje	= @pRestrictivoMensaje
											, OrdenEjecucion	    = @pOrdenEjecucion
										Where idReglaValidacion =@pidReglaValidacion 
						 ";

                    Dictionary<string, object> dicParametros = new System.Collections.Generic.Dictionary<string, object>();
                    dicParametros.Add("@pidReglaValidacion", regla.idReglaValidacion);
                    dicParametros.Add("@pNombre", regla.Nombre);
                    dicParametros.Add("@pNombreSP", regla.NombreSP);
                    dicParametros.Add("@pSPValidacion", regla.SPValidacion);
                    dicParametros.Add("@pEjecucion", regla.Ejecucion);
                    dicParametros.Add("@pVersionSP", regla.VersionSP);
                    dicParametros.Add("@pCodigoMensaje", regla.CodigoMensaje);
                    dicParametros.Add("@pOrdenEjecucion", regla.OrdenEjecucion);
                    dicParametros.Add("@pMuestraMensaje", regla.MuestraMensajeCliente);
                    // Each optional range and message is sent as DBNull when null, so the column
                    // stores SQL NULL instead of a value.
                    if (regla.InformativoRangoINI == null)
                        dicParametros.Add("@pInformativoRangoINI", System.DBNull.Value); 
                    else
                        dicParametros.Add("@pInformativoRangoINI", regla.InformativoRangoINI);

                    if (regla.InformativoRangoFIN == null)
                        dicParametros.Add("@pInformativoRangoFIN", System.DBNull.Value); 
                    else
                        dicParametros.Add("@pInformativoRangoFIN", regla.InformativoRangoFIN);

                    if (regla.InformativoMensaje == null)
                        dicParametros.Add("@pInformativoMensaje", System.DBNull.Value); 
                    else
                        dicParametros.Add("@pInformativoMensaje", regla.InformativoMensaje);

                    if (regla.AdvertenciaRangoINI == null)
                        dicParametros.Add("@pAdvertenciaRangoINI", System.DBNull.Value); 
                    else
                        dicParametros.Add("@pAdvertenciaRangoINI", regla.AdvertenciaRangoINI);

                    if (regla.AdvertenciaRangoFIN == null)
                        dicParametros.Add("@pAdvertenciaRangoFIN", System.DBNull.Value); 
                    else
                        dicParametros.Add("@pAdvertenciaRangoFIN", regla.AdvertenciaRangoFIN);

                    if (regla.AdvertenciaMensaje == null)
                        dicParametros.Add("@pAdvertenciaMensaje", System.DBNull.Value); 
                    else
                        dicParametros.Add("@pAdvertenciaMensaje", regla.AdvertenciaMensaje);

                    if (regla.RestrictivoTOPE == null)
                        dicParametros.Add("@pRestrictivoTOPE", System.DBNull.Value); 
                    else
                        dicParametros.Add("@pRestrictivoTOPE", regla.RestrictivoTOPE);

                    if (regla.RestrictivoMensaje == null)
                        dicParametros.Add("@pRestrictivoMensaje", System.DBNull.Value); 
                    else
                        dicParametros.Add("@pRestrictivoMensaje", regla.RestrictivoMensaje);

                    Utilidades.EscribirArchivoSeguimiento("Insertando / Actualizando regla validacion: " + regla.NombreSP, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                    tDatos = AccesoSQL.EjecutarQuery(strQueryEjecucion, dicParametros, StringConexionCtrlGarbetra);
                }



            }


        }
        /// <summary>
        /// Starts the bitácora upload cycle and returns how many rows are waiting. It recreates
        /// tmpRegistroBitacora as a regular table, which ExtraerTMPDatosBitacoraLocal reads, so
        /// this method must run before any extraction.
        /// </summary>
        public int GenerarTablaTMPDatosBitacoraLocal()
        {

            String strQueryEjecucion;
            DataTable tabla; 

            //EL metodo devuelve el numero de registros contenidos en la tabla temporal
            strQueryEjecucion = @" IF OBJECT_ID('tmpRegistroBitacora', 'U') IS NOT NULL 
                                  Begin 
                                     Drop Table tmpRegistroBitacora
                                  End 

                                 Declare @ultimaFechaActualizoBitacora Datetime						
									Select @ultimaFechaActualizoBitacora = UltimaFechaActBitacora - 1		
									From Registro												
														
									If @ultimaFechaActualizoBitacora Is Null					
									Begin			
									Select 	@ultimaFechaActualizoBitacora = UltimaFechaValidacion - 1	
									From Registro												
									End												
									

                                  Select  Idbitacorarenting, 
                                 convert(integer, row_number() over(order by Idbitacorarenting)) As registro,                    IsNull(IdAnterior,0) As IdAnterior, 
                                 Empresa, Fecha, Modulo,
                                 NitCliente, NombrEqui,
                                 NomCliente, Usuario, NomUsuario, Version, 
                                 CodigoMensaje, MensajeLocal, TipoBitacora, IdLicencia
                                  Into tmpRegistroBitacora 
                                  From BitacoraRenting
                                  Where(DataSend Is Null Or pwdcompare(Convert(VarChar(50), Fecha, 121) + Usuario, DataSend) = 0)  
                                   And Fecha>= @ultimaFechaActualizoBitacora                                Order by Idbitacorarenting

                                  Select @@ROWCOUNT As TotalRegistros ";
            // The batch picks a start moment one day before UltimaFechaActBitacora, or one day
            // before UltimaFechaValidacion when the first is NULL; datetime minus 1 subtracts a
            // day. It copies rows whose DataSend is NULL or does not match Fecha plus Usuario, and
            // whose Fecha is on or after that moment, numbering them 1 to N by Idbitacorarenting.
            // If both dates are NULL or Registro is empty, the comparison with NULL excludes every
            // row and the count is 0.
            Utilidades.EscribirArchivoSeguimiento("Generando Tabla Temporal de Bitacora ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 

            tabla = AccesoSQL.EjecutarQuery(strQueryEjecucion, null, StringConexionCtrlGarbetra); 

            // @@ROWCOUNT read right after SELECT INTO is the number of rows copied; for 250
            // pending rows this returns 250.
            int totalRegistros = Convert.ToInt32(tabla.Rows[0]["TotalRegistros"]);

            return totalRegistros;
        }

        /// <summary>
        /// Reads one package of the work table. numeroEnvios is one-based: with 100 rows per
        /// package, call 3 gives rangoInicial 200 and rangoFinal 300, so rows 201 to 300 come back.
        /// The last package can be shorter, and a package number past the end returns an empty
        /// list.
        /// </summary>
        public List<Model.RegistroBitacora> ExtraerTMPDatosBitacoraLocal(int numeroEnvios, int totalRegistrosxPaquete)
        {
            var listadoRegistros = new List<Model.RegistroBitacora>(); 


            Int32 rangoInicial;
            Int32 rangoFinal;
            rangoInicial = totalRegistrosxPaquete * numeroEnvios - totalRegistrosxPaquete;
            rangoFinal = totalRegistrosxPaquete * numeroEnvios;

            String strQueryEjecucion;
            // The lower bound is exclusive and the upper inclusive. With the one-based numbering,
            // consecutive packages meet with no overlap or gap.
            strQueryEjecucion = @" Select  *                                                 
                                    From tmpRegistroBitacora 
                                    Where Registro > @pRangoInicial And Registro<= @pRangoFinal ";


            var dicParametrosLocal = new System.Collections.Generic.Dictionary<string, object>();
            dicParametrosLocal.Add("@pRangoInicial", rangoInicial);
            dicParametrosLocal.Add("@pRangoFinal", rangoFinal); 
            Utilidades.EscribirArchivoSeguimiento("Consultando registros Bitacora de " + rangoInicial.ToString() + " a " + rangoFinal.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
             DataTable tablaRegistro = AccesoSQL.EjecutarQuery(strQueryEjecucion, dicParametrosLocal, StringConexionCtrlGarbetra);
            tablaRegistro.TableName = "bitacora";

            // Each row becomes a RegistroBitacora. Numeric columns are converted from their text
            // with int.Parse, so a NULL in them would throw. IdAnterior never arrives NULL because
            // the work table stored IsNull(IdAnterior, 0).
            foreach (DataRow itemRegistro in tablaRegistro.Rows)
            {
                var iRegistroBitacora = new Model.RegistroBitacora();
                iRegistroBitacora.Cliente = itemRegistro["NomCliente"].ToString();
                iRegistroBitacora.Empresa = itemRegistro["Empresa"].ToString();
                // Fecha goes through its text form and DateTime.Parse, so the current culture
                // governs the round trip.
                iRegistroBitacora.Fecha = DateTime.Parse(itemRegistro["Fecha"].ToString());
                iRegistroBitacora.ID = int.Parse(itemRegistro["Idbitacorarenting"].ToString());
                iRegistroBitacora.IDAnterior = int.Parse(itemRegistro["IdAnterior"].ToString());
                iRegistroBitacora.Modulo = itemRegistro["Modulo"].ToString();
                iRegistroBitacora.Nit = itemRegistro["NitCliente"].ToString();
                iRegistroBitacora.NombreUsuario = itemRegistro["NomUsuario"].ToString();
                iRegistroBitacora.Usuario = itemRegistro["Usuario"].ToString();
                iRegistroBitacora.Version = itemRegistro["Version"].ToString();
                iRegistroBitacora.Equipo = itemRegistro["NombrEqui"].ToString();
                iRegistroBitacora.CodigoMensajeAlerta = itemRegistro["CodigoMensaje"].ToString();
                iRegistroBitacora.MensajeLocalAlerta = itemRegistro["MensajeLocal"].ToString();
                iRegistroBitacora.TipoBitacora = int.Parse(itemRegistro["TipoBitacora"].ToString());
                iRegistroBitacora.IdLicencia = itemRegistro["IdLicencia"].ToString();

                listadoRegistros.Add(iRegistroBitacora);
            }
            return listadoRegistros;
        }

        /// <summary>
        /// Builds a one-item list describing a run of the agent itself, shaped like the packages
        /// from ExtraerTMPDatosBitacoraLocal; it neither reads nor writes the database.
        /// </summary>
        public List<Model.RegistroBitacora> EnvioNotificacionEjecucionAgenteSIS(RegistroClienteCentralModel registroCliente)
        {
            var listadoRegistros = new List<Model.RegistroBitacora>();
            var iRegistroBitacora = new Model.RegistroBitacora();
            iRegistroBitacora.Cliente = registroCliente.Nombre;
            iRegistroBitacora.Empresa = "AgenteSIS";
            iRegistroBitacora.Fecha = DateTime.Now;
            iRegistroBitacora.ID = 1;
            iRegistroBitacora.IDAnterior = 0;
            iRegistroBitacora.Modulo = "EjecucionAGENTESIS";
            iRegistroBitacora.Nit = registroCliente.IdTributario;
            iRegistroBitacora.NombreUsuario = "AgenteSIS";
            iRegistroBitacora.Usuario = "AgenteSIS";
            iRegistroBitacora.Version ="";
            iRegistroBitacora.Equipo = "";
            iRegistroBitacora.CodigoMensajeAlerta = "90000";
            iRegistroBitacora.MensajeLocalAlerta = "Ejecuto Correctamente el Agente del sistema de Segruidad (GarbetraSIS)";
            iRegistroBitacora.TipoBitacora = 2; 

            // Without a licence, the IdLicencia field holds fixed explanatory text instead of an
            // id.
            if (registroCliente.Licencia != null)
            {
                iRegistroBitacora.IdLicencia = registroCliente.Licencia.IdLicencia.ToString();
            }
            else
            {
                iRegistroBitacora.IdLicencia = "Sin licencia Asignada";
            }
            

            listadoRegistros.Add(iRegistroBitacora);
            return listadoRegistros;
        }

        /// <summary>
        /// Marks up to totalRegistrosxPaquete pending rows of BitacoraRenting as sent, then stamps
        /// Registro. It works on BitacoraRenting directly, not on the work table.
        /// </summary>
        public void ActualizarDatosBitacoraLocal(int totalRegistrosxPaquete)
        {

            // A row is pending when DataSend is NULL or does not match Fecha (as style-121 text)
            // plus Usuario. Setting DataSend to pwdencrypt of that same text makes pwdcompare
            // return 1 afterwards. The row then drops out of both this filter and the one in
            // GenerarTablaTMPDatosBitacoraLocal. The package size is spliced into TOP as digits.
            String strQueryEjecucion;
            //actualizar los registros enviados a OK la local
            strQueryEjecucion = @" Update Top(" + totalRegistrosxPaquete.ToString().Trim() + @")  BitacoraRenting Set FechaEnvio=GetDate(), " +
                                @"                                                                              DataSend = pwdencrypt(Convert(VarChar(50),Fecha,121)+Usuario) " +
                                @"              Where (DataSend Is Null Or pwdcompare(Convert(VarChar(50),Fecha,121)+Usuario,DataSend) = 0) ";


            DataTable tablaRegistro = AccesoSQL.EjecutarQuery(strQueryEjecucion, null, StringConexionCtrlGarbetra);

        
            // Actualizar el registro de la ultima actualizacion registro
            strQueryEjecucion = @" Update Registro Set UltimaFechaActBitacora = GetDate()  ";

            // UltimaFechaActBitacora moves to the server's current time, and the next
            // GenerarTablaTMPDatosBitacoraLocal starts one day before it. With no WHERE, every
            // Registro row gets the new value.
            tablaRegistro = AccesoSQL.EjecutarQuery(strQueryEjecucion, null, StringConexionCtrlGarbetra);
        }
        /// <summary>
        /// Drops the global temporary table ##tmpRegistroBitacora in tempdb if it exists; the IF
        /// keeps the call from failing when it does not.
        /// </summary>
        public void EliminarTablaTMPBitacoraLocal()
        {

            String strQueryEjecucion;
            //elimina la tabla temporal de envio
            strQueryEjecucion = @" IF OBJECT_ID('tempdb.dbo.##tmpRegistroBitacora', 'U') IS NOT NULL " +
                                @"                         Begin " +
                                @"                             Drop Table tempdb.dbo.##tmpRegistroBitacora " +
                                @"                         End ";
            DataTable tablaRegistro = AccesoSQL.EjecutarQuery(strQueryEjecucion, null, StringConexionCtrlGarbetra);
        }

        /// <summary>
        /// Builds a hardware identifier of the form 'processor|disk' through WMI and fills both
        /// holders as a side effect.
        /// </summary>
        public string ObtenerCodigoIdentificacion()
        {
            var categorizacionHardware = "";
            try
            {
                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del procesador ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  
                var administradorClass = new ManagementClass("Win32_Processor");
                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del procesador collecionObjetoProcesador = administradorClass.GetInstances() ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                ManagementObjectCollection collecionObjetoProcesador = administradorClass.GetInstances();
                Utilidades.EscribirArchivoSeguimiento("itemResultado in collecionObjetoProcesador", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                // With several processors, each one that reports an ID overwrites the previous
                // one, so the last reporting processor wins. A processor without an ID leaves the
                // earlier values untouched.
                foreach (ManagementObject itemResultado in collecionObjetoProcesador)
                {
                    if (itemResultado["ProcessorID"] != null)
                    {
                        Utilidades.EscribirArchivoSeguimiento("itemResultado[ProcessorID]", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                        InfoProcesador.IdProcesador = itemResultado["ProcessorID"].ToString();
                        Utilidades.EscribirArchivoSeguimiento("itemResultado[Name]", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 

                        InfoProcesador.Nombre = itemResultado["Name"].ToString();
                        Utilidades.EscribirArchivoSeguimiento("itemResultado[Description]", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                        InfoProcesador.Descripcion = itemResultado["Description"].ToString();
                        Utilidades.EscribirArchivoSeguimiento("Extraer informacion del procesador, incollecion ProcessorID: " + InfoProcesador.IdProcesador + " Nombre:" + InfoProcesador.Nombre, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                    }


                } 
                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del procesador, ultimo ProcessorID: " + InfoProcesador.IdProcesador + " Nombre:" + InfoProcesador.Nombre, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  
                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del disco duro", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                // Serial and signature are reset first so a disk reporting neither cannot inherit
                // older values. Every disk overwrites Model and SystemName, and each non-null
                // serial or signature overwrites the stored one. The values kept therefore come
                // from the last disk that reports them.
                var objdiskDrive = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                InfoControladorDisco.Firma = "";
                InfoControladorDisco.NumeroSerial = "";
                foreach (ManagementObject itemResultado in objdiskDrive.Get())
                {
                    InfoControladorDisco.Modelo = itemResultado["Model"].ToString();
                    InfoControladorDisco.NombreEquipo = itemResultado["SystemName"].ToString();
                    if (itemResultado["SerialNumber"] != null)
                    {
                        InfoControladorDisco.NumeroSerial = itemResultado["SerialNumber"].ToString();
                    }
                    if (itemResultado["Signature"] != null)
                    {
                        InfoControladorDisco.Firma = itemResultado["Signature"].ToString();
                    }
                }
                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del disco duro, SerialNumber: " + InfoControladorDisco.NumeroSerial + " Signature:" + InfoControladorDisco.Firma, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                //Concatenamos la informacion del procesador y del disco duro
                categorizacionHardware = InfoProcesador.IdProcesador;
                // The serial number is preferred; only an empty serial falls back to the
                // signature. For processor 'ABC': serial 'S1' gives 'ABC|S1'; no serial and
                // signature 123 gives 'ABC|123'; neither gives 'ABC|'.
                if (InfoControladorDisco.NumeroSerial == string.Empty)
                {
                    categorizacionHardware = categorizacionHardware + "|" + InfoControladorDisco.Firma;
                }
                else
                {
                    categorizacionHardware = categorizacionHardware + "|" + InfoControladorDisco.NumeroSerial;
                }
            }
            catch (Exception e)
            {
                // Any WMI failure is logged in full and rethrown as a plain Exception carrying
                // only the message.
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo ObtenerCodigoIdentificacion " + e.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");  
                throw new Exception(e.Message);
            }
            return categorizacionHardware;

        }

        /// <summary>
        /// Alternative identifier of the form 'processor|BIOS serial'. It also sets the machine
        /// name from the environment and clears the disk serial and signature instead of reading
        /// disks.
        /// </summary>
        public string ObtenerCodigoIdentificacionPLUS()
        {
            var categorizacionHardware = "";
            try
            { 
                

                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del procesador ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 

                var administradorClass = new ManagementClass("Win32_Processor");
                ManagementObjectCollection collecionObjetoProcesador = administradorClass.GetInstances();
                // Each processor overwrites the holder in turn, so the last one enumerated
                // supplies the ID.
                foreach (ManagementObject itemResultado in collecionObjetoProcesador)
                {
                    InfoProcesador.IdProcesador = itemResultado["ProcessorID"].ToString();
                    InfoProcesador.Nombre = itemResultado["Name"].ToString();
                    InfoProcesador.Descripcion = itemResultado["Description"].ToString();
                }
                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del procesador, ProcessorID: " + InfoProcesador.IdProcesador + " Nombre:" + InfoProcesador.Nombre, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                //Desde este punto hace PLUS

                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del BIOS ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                var objkSearcherRow = new ManagementObjectSearcher("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
                System.Management.ManagementObjectCollection results = objkSearcherRow.Get();
                foreach (ManagementObject itemResultado in results)
                {
                    // A BIOS entry without a serial gets a fixed substitute text, so a null serial
                    // does not reach the Trim below. With several entries, the last one wins.
                    if (itemResultado["SerialNumber"] != null)
                    {
                        InfoProcesador.SerialBIOS = itemResultado["SerialNumber"].ToString();
                    }
                    else {   InfoProcesador.SerialBIOS ="MHDCAS1000";  }
                }
                // Both parts are trimmed before they are joined with '|', so padding in WMI values
                // does not change the result: processor 'ABC ' and serial ' X9' give 'ABC|X9'.
                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del BIOS 2, SerialNumber: " + InfoProcesador.SerialBIOS, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                //Concatenamos la informacion del procesador y del BIOS
                categorizacionHardware = InfoProcesador.IdProcesador.Trim() + "|" + InfoProcesador.SerialBIOS.Trim();


                Utilidades.EscribirArchivoSeguimiento("Extraer informacion del disco duro", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 

                //Extraemos el nombre del equipo
                String strNombreEquipo = System.Environment.MachineName;
                Utilidades.EscribirArchivoSeguimiento("Extraer Nombre Equipo: " + strNombreEquipo, "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                // The machine name comes from Environment.MachineName here, unlike the WMI
                // SystemName used by ObtenerCodigoIdentificacion. ActualizarRegistroClienteLocal
                // later writes it as Servidor.
                InfoControladorDisco.NombreEquipo = strNombreEquipo;

                Utilidades.EscribirArchivoSeguimiento("Seleccionar Environment.GetFolderPath ", "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt");
                #region ControlDisco


                // Disk serial and signature are cleared so no values from an earlier
                // ObtenerCodigoIdentificacion call remain in the holder.
                InfoControladorDisco.NumeroSerial = "";
                InfoControladorDisco.Firma = "";
                #endregion
            }
            catch (Exception e)
            {
                Utilidades.EscribirArchivoSeguimiento("Genero error metodo ObtenerCodigoIdentificacion PLUS " + e.ToString(), "C:\\Ofimatica\\GarbetraEnterprise\\LogGarbetraSIS", "LogRNSeguimientoGarbetraSIS.txt"); 
                throw new Exception(e.Message);
            }

            return categorizacionHardware;
        }

        /// <summary>
        /// Returns the public address reported by a fixed web page, read synchronously with the
        /// request's default settings; network errors propagate to the caller.
        /// </summary>
        public String ObtenerIPAddress()
        {

            var ipAdd = "";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://checkip.dyndns.org/");
            using (WebResponse response = request.GetResponse())
            using (StreamReader stream = new StreamReader(response.GetResponseStream()))
            {
                ipAdd = stream.ReadToEnd();
            };
            //Search for the ip in the html
            int first = ipAdd.IndexOf("Address: ") + 9;
            // The address is the text between 'Address: ' and the closing body tag; adding 9, the
            // length of 'Address: ', moves the start past that label. For a page ending in
            // 'Address: X</body>' the result is X.
            int last = ipAdd.LastIndexOf("</body>");
            ipAdd = ipAdd.Substring(first, last - first);
            return ipAdd;
        }

        /// <summary>
        /// Serializes a DataTable, schema included, into an XML string through a memory stream.
        /// </summary>
        public string ConvertirDatatableToXML(DataTable dt)
        {
            MemoryStream str = new MemoryStream();
            // With writeSchema set to true, an inline XSD precedes the rows, so the text can be
            // loaded back with its column types.
            dt.WriteXml(str, true);
            // WriteXml leaves the position at the end of the stream; without rewinding, ReadToEnd
            // would return an empty string.
            str.Seek(0, SeekOrigin.Begin);
            StreamReader sr = new StreamReader(str);
            string xmlstr;
            xmlstr = sr.ReadToEnd();
            return (xmlstr);
        }

        #endregion
    }
}
