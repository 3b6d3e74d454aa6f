/*
 * Reads a fixed, line-ordered configuration file from the platform default directory into a new
 * Config and turns the stored connection line into the SQL Server connection string. Read failures
 * do not come back as exceptions: any problem is written to error, and callers check that field.
 * The checks run in order: version, hash, terminal IP, then the EOF marker. Optional trailing
 * lines are read only when no error has been recorded. Setting langue also switches the default
 * thread culture, and ToString gives a localized summary or just the error text.
 */
using TorlevikApi;
using TorlevikTunnel;
using System;
using System.Text;
using static TorlevikApi.Api;

namespace AlsaLia {
    public class Config {

        /// <summary>
        /// This terminal's own IP; Read requires it to appear, wrapped in plus signs, inside
        /// termIps.
        /// </summary>
        internal string            termIp;
        private ApiLangues      _langue;
        public string              connectionToSqlServer;
        public string              certThumbPrint;
        public string              appl;
        internal string            nomUtil;
        internal decimal           qDef;
        /// <summary>
        /// Holds a column name starting with "S_" when the file gives one; in that case qDef is 0,
        /// otherwise this is null and qDef holds the parsed number.
        /// </summary>
        internal string            columnQDef;
        public ValidationEnum      validation;
        internal string            termIps;
        internal bool              SEARCH_LOT;
        internal int               N_DEC_Q;
        internal string            subdir;
        internal string            libre;
        internal bool              showIdInList;
        internal bool              showModelInList;
        internal bool              showCle1InList;
        internal bool              showCle2InList;
        internal bool              showCle3InList;
        internal bool              showFreeInList;
        internal bool              gamTypUsed;
        internal bool              allowQZero;

        /// <summary>
        /// Stays null until Read builds the connection string; then it holds the server part
        /// followed by " | ".
        /// </summary>
        internal string sqlServer   = null;
        /// <summary>
        /// Null or empty means the file was read and validated; anything else is the message
        /// ToString returns in place of the summary.
        /// </summary>
        internal string error       = null;

        /// <summary>
        /// The setter maps F to fr-FR, NL to nl-NL, D to de-DE and any other value to en-GB, and
        /// stores it as the default culture for threads.
        /// </summary>
        internal ApiLangues langue {
            get {
                return _langue;
            }
            set {
                _langue = value;
                switch (_langue) {
                    case ApiLangues.F:
                        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("fr-FR");
                        break;
                    case ApiLangues.NL:
                        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("nl-NL");
                        break;
                    case ApiLangues.D:
                        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
                        break;
                    default:
                        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-GB");
                        break;
                }
            }
        }
        public enum ValidationEnum {
            SqlServer   = 0,
            Sqlite      = 1,
            NoValidation= 2,
        };

        /// <summary>
        /// Uses the subdir of Globals.config, not of this instance, and falls back to the bare
        /// default directory when that subdir is null or empty.
        /// </summary>
        public string dir {
            get {
                // Add the subdir to the DefaultDirectory
                return String.IsNullOrEmpty(Globals.config.subdir) ? TorlevikTunnel.PlatformMaui.Api.DefaultDirectory : System.IO.Path.Combine(TorlevikTunnel.PlatformMaui.Api.DefaultDirectory, Globals.config.subdir);
            }
        }

        /// <summary>
        /// Declared with new, so it hides object.ToString and runs only through a Config-typed
        /// reference. A 40-character thumbprint prints as its first 10 characters, an ellipsis, and
        /// its last 10.
        /// </summary>
        internal new string ToString() {
            if (!String.IsNullOrEmpty(error)) return error;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Api.Iif_langue(langue, "Lizenz", "Licence", "Licentie", "Licence") + " = " + nomUtil);
            sb.AppendLine("IP = " + termIp);
            sb.AppendLine(Api.Iif_langue(langue, "Validierung", "Validation", "Validatie", "Validation") + " = " + (validation == ValidationEnum.NoValidation ? Api.Iif_langue(Globals.langue, "kein", "none", "geen", "aucune") : validation.ToString()));
            sb.AppendLine(Api.Iif_langue(langue, "Unterverzeichnis", "Subdirectory", "Submap", "Sous-répertoire") + " = " + subdir);
            if (!String.IsNullOrEmpty(certThumbPrint))
                sb.AppendLine("Conn. certif. = " + certThumbPrint.Substring(0, 10) + "…" + certThumbPrint.Substring(certThumbPrint.Length - 10, 10));
            sb.Append("SQL Server = " + sqlServer);
            return sb.ToString();
        }

        /// <summary>
        /// The file must exist under the default directory; otherwise only error is set and the
        /// returned Config has every other field at its default.
        /// </summary>
        public static Config Read() {

            Config cfg = new Config();

            string fileName = System.IO.Path.Combine(TorlevikTunnel.PlatformMaui.Api.DefaultDirectory, "TorlevikPda.cfg");
            if (!System.IO.File.Exists(fileName)) {
                cfg.error = "File TorlevikPda.cfg not found !";
            }
            else {
                try {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(fileName, Encoding.UTF8)) {
                        string fileVersion = sr.ReadLine(); // File version
                        // Leaves the using block early, so nothing after the version line is read.
                        if (fileVersion != "100") { cfg.error = "Config file content is not valid ! (version)"; return cfg; }
                        cfg.termIp = sr.ReadLine(); 
                        // Enum.Parse throws on an unknown name; the catch below puts the exception
                        // message into error.
                        cfg.langue = (ApiLangues)Enum.Parse(typeof(ApiLangues), sr.ReadLine());
                        cfg.connectionToSqlServer = sr.ReadLine();
                        // The thumbprint sits inside tags on the connection line; the next line
                        // removes that tagged part so only the connection text remains.
                        cfg.certThumbPrint = StrExtract(cfg.connectionToSqlServer, "<CertThumbPrint>", "</CertThumbPrint>");
                        cfg.connectionToSqlServer = cfg.connectionToSqlServer.Replace("<CertThumbPrint>" + cfg.certThumbPrint + "</CertThumbPrint>", "");
                        cfg.appl = sr.ReadLine();
                        cfg.nomUtil = sr.ReadLine();
                        string qDefOrColumnQDef = sr.ReadLine();
                        // Example: "S_QTY" becomes columnQDef with qDef 0, while "1" becomes qDef
                        // 1 with columnQDef null.
                        if (qDefOrColumnQDef.StartsWith("S_")) {
                            cfg.qDef = 0;
                            cfg.columnQDef = qDefOrColumnQDef;
                        }
                        else {
                            cfg.qDef = decimal.Parse(qDefOrColumnQDef);
                            cfg.columnQDef = null;
                        }
                        cfg.validation = (ValidationEnum)Enum.Parse(typeof(ValidationEnum), sr.ReadLine()); 
                        // Not used by itself: it is appended to the database part when the
                        // connection string is built below.
                        string qStockChanged = sr.ReadLine();
                        cfg.termIps = sr.ReadLine();
                        // Only the exact text "OUI" turns this on, and it is forced off for any
                        // validation mode other than SqlServer.
                        cfg.SEARCH_LOT = sr.ReadLine() == "OUI";
                        if (cfg.validation != ValidationEnum.SqlServer)
                            cfg.SEARCH_LOT = false;
                        cfg.N_DEC_Q = int.Parse(sr.ReadLine());
                        cfg.subdir = sr.ReadLine();
                        cfg.libre = sr.ReadLine();
                        if (cfg.validation != ValidationEnum.SqlServer) cfg.libre = "";
                        string hash = sr.ReadLine();
                        string eof = sr.ReadLine();
                        // The stored hash must equal Xsha1 of nomUtil, appl and termIps joined in
                        // that order. The first failed check sets the error. For the IP check,
                        // termIps "+X+Y+" accepts termIp "Y" because it contains "+Y+".
                        if (hash != Api.Xsha1(cfg.nomUtil + cfg.appl + cfg.termIps, System.Text.Encoding.UTF8))
                            cfg.error = "Config file content is not valid ! (hash)";
                        else if (!cfg.termIps.Contains("+" + cfg.termIp + "+"))
                            cfg.error = Api.Iif_langue(cfg.langue, "PDA ip " + cfg.termIp + " nicht in Ihrer lizenz gefunden!", "PDA ip " + cfg.termIp + " not found in your licence!", "PDA ip " + cfg.termIp + " niet gevonden in uw licentie!", "IP du PDA " + cfg.termIp + " non présente dans votre licence !");
                        else if (eof != "EOF")
                            cfg.error = "Config file content is not valid ! (eof)";

                        // Mplace & Lots
                        Globals.Mplace = false;
                        // Globals.Mplace is reset to false above, but MplaceWithLot is assigned
                        // only on this branch. If the file ends here the line is null and both
                        // become false; "MPLACE…LOT" sets both true.
                        if (String.IsNullOrEmpty(cfg.error)) {
                            string mplaceAndMLot = sr.ReadLine();
                            Globals.Mplace     = mplaceAndMLot?.StartsWith("MPLACE") ?? false;
                            Globals.MplaceWithLot = mplaceAndMLot?.EndsWith("LOT")   ?? false;
                        }
                        
                        if (String.IsNullOrEmpty(cfg.error)) {
                            // Display options
                            string switches = sr.ReadLine(); // Display options - Null if the file doesn't contains this line
                            // The display flags are taken only from a line of exactly six
                            // characters, each "1" or not. Any other length leaves all six flags
                            // false.
                            if (switches != null && switches.Length == 6) {
                                cfg.showIdInList = switches.Substring(0, 1) == "1";
                                cfg.showModelInList = switches.Substring(1, 1) == "1";
                                cfg.showCle1InList = switches.Substring(2, 1) == "1";
                                cfg.showCle2InList = switches.Substring(3, 1) == "1";
                                cfg.showCle3InList = switches.Substring(4, 1) == "1";
                                cfg.showFreeInList = switches.Substring(5, 1) == "1";
                            }
                            // Other options
                            switches = sr.ReadLine();
                            if (switches != null) {
                                cfg.gamTypUsed = switches.StartsWith("1");
                                // The first character controls gamTypUsed; a missing second
                                // character leaves allowQZero false.
                                cfg.allowQZero = switches.Length >= 2 && switches.Substring(1, 1) == "1";
                            }

                            // Build connexion SQL server
                            int p1 = cfg.connectionToSqlServer.IndexOf("database=");
                            // Relies on both markers being present; 9 is the length of
                            // "database=". For example "server=S;database=DB;Connect Timeout=5"
                            // yields "DB" as the input to CryptStr.
                            int p2 = cfg.connectionToSqlServer.IndexOf(";Connect Timeout");
                            string db = CryptStr(cfg.connectionToSqlServer.Substring(p1 + 9, p2 - p1 - 9), Chr(1) + Chr(2) + Chr(1) + Chr(0) + Chr(1) + Chr(2) + Chr(4) + Chr(0) + Chr(2) + Chr(1));
                            // Appends to the end of the string a double-quoted value built from
                            // the transformed database text, with quotes and semicolons removed,
                            // plus qStockChanged. It then adds the certificate and encryption
                            // options.
                            cfg.connectionToSqlServer += Chr(34) + db.Replace("'", "").Replace(";", "") + qStockChanged + Chr(34) + ";TrustServerCertificate=true;Encrypt=false";
                            p1 = cfg.connectionToSqlServer.IndexOf("server=");
                            p2 = cfg.connectionToSqlServer.IndexOf(";database");
                            // 7 is the length of "server="; the text up to ";database" is kept for
                            // display in ToString.
                            cfg.sqlServer = cfg.connectionToSqlServer.Substring(p1 + 7, p2 - p1 - 7) + " | ";
                        }
                    }
                } catch (Exception ex) { cfg.error = ex.Message; }
            }
            return cfg;
        } 
    }
}
