/*
 * Holds the tool's saved settings, the startup path and the interface translation. Main reads the
 * command line first: a recognised switch runs one console action or check and ends the process
 * with exit code 0 or 1, and anything else starts the window program. ConfigStore keeps a
 * ManagerConfig in an XML file next to the executable and falls back to defaults when that file is
 * missing or unreadable. Localization keeps German as the source language and translates every
 * open form on each idle pass. AppPaths works out the folder tree for servers, datastores, logs
 * and schedules once, when the class is first used.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Web;
using System.Web.Script.Serialization;

namespace ValbeBex
{
    /// <summary>
    /// XmlSerializer writes these public fields to the config file and reads them back. A field
    /// absent from the file keeps the default written here, so older files still load.
    /// </summary>
    [Serializable]
    public class ManagerConfig
    {
        public string ServerName = "VeldeTo";
        public string ServerPath = @"F:\Gameserver\VeldeTo";
        public string JavaPath = @"F:\Gameserver\VeldeTo\runtime\java25\bin\java.exe";
        public string JarFile = "paper.jar";
        /// <summary>
        /// The memory sizes are stored as text with a unit suffix and are not parsed or checked
        /// here.
        /// </summary>
        public string MinMemory = "2G";
        public string MaxMemory = "6G";
        public string BackupPath = @"F:\Gameserver\VeldeTo-Server-Manager-PROJEKT\Backups";
        public bool AutoStart;
        /// <summary>
        /// Must be "Deutsch" or a language key from Localization's table. Any other value leaves
        /// all texts as they are.
        /// </summary>
        public string Language = "Deutsch";
        public bool RemoteWebEnabled;
        public int RemoteWebPort = 8766;
        /// <summary>
        /// Two GUIDs in "N" format make 64 hex characters. A new token is drawn for each new
        /// instance, so until a config is saved, every load that finds no file or fails to read it
        /// produces a different token.
        /// </summary>
        public string RemoteWebToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs and the clipboard.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Switches are tested in this order and the first match wins. Unknown or missing
            // switches fall through to the normal window start below. The exit codes let a calling
            // task scheduler see success or failure.
            if (args.Length >= 2 && args[0] == "--scheduled-restart")
            {
                var ok = ScheduledServerActions.Restart(args[1]);
                Console.WriteLine(ok ? "SCHEDULED_RESTART_OK" : "SCHEDULED_RESTART_FAILED");
                Environment.Exit(ok ? 0 : 1);
                return;
            }
            if (args.Length >= 2 && args[0] == "--scheduled-backup")
            {
                var ok = ScheduledServerActions.Backup(args[1]);
                Console.WriteLine(ok ? "SCHEDULED_BACKUP_OK" : "SCHEDULED_BACKUP_FAILED");
                Environment.Exit(ok ? 0 : 1);
                return;
            }
            // Builds a throwaway panel for each language, translates it, checks the first label
            // and then restores German. For Français, "▥  BACKUPS" becomes "▥  SAUVEGARDES" and
            // must turn back into exactly "▥  BACKUPS", which tests both directions of the
            // mapping.
            if (args.Length > 0 && args[0] == "--localization-self-test")
            {
                var languages = new[] { "English", "Français", "Español", "Italiano" };
                var expected = new[] { "GAME SERVERS", "SERVEURS DE JEU", "SERVIDORES DE JUEGO", "SERVER DI GIOCO" };
                for (int i = 0; i < languages.Length; i++)
                {
                    using (var root = new Panel())
                    {
                        root.Controls.Add(new Label { Text = "▣  GAMESERVER" });
                        root.Controls.Add(new Button { Text = "Server erstellen" });
                        root.Controls.Add(new Label { Text = "▥  BACKUPS" });
                        // CurrentLanguage is global static state, so it is reset to Deutsch before
                        // each pass.
                        Localization.CurrentLanguage = languages[i];
                        Localization.Apply(root);
                        if (root.Controls[0].Text.IndexOf(expected[i], StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            Console.WriteLine("LOCALIZATION_TEST_FAILED " + languages[i] + " " + root.Controls[0].Text);
                            Environment.Exit(1);
                            return;
                        }
                        Localization.CurrentLanguage = "Deutsch";
                        Localization.Apply(root);
                        if (root.Controls[2].Text != "▥  BACKUPS")
                        {
                            Console.WriteLine("LOCALIZATION_TEST_FAILED BACKUPS " + root.Controls[2].Text);
                            Environment.Exit(1);
                            return;
                        }
                    }
                }
                Console.WriteLine("LOCALIZATION_TEST_OK");
                Environment.Exit(0);
                return;
            }
            if (args.Length > 0 && args[0] == "--machine-id")
            {
                Console.WriteLine(LicenseManager.GetMachineId());
                Environment.Exit(0);
                return;
            }
            if (args.Length > 0 && args[0] == "--license-self-test")
            {
                var license = LicenseManager.Validate();
                Console.WriteLine(license.IsValid ? "LICENSE_TEST_OK " + license.Edition : "LICENSE_TEST_FAILED " + license.Error);
                Environment.Exit(license.IsValid ? 0 : 1);
                return;
            }
            if (args.Length > 0 && args[0] == "--self-test")
            {
                var cfg = ConfigStore.Load();
                // Uses the saved config, or the built-in defaults when none exists. It fails if
                // the server folder, the jar inside it or the Java executable is missing.
                bool ok = Directory.Exists(cfg.ServerPath) && File.Exists(Path.Combine(cfg.ServerPath, cfg.JarFile)) && File.Exists(cfg.JavaPath);
                Console.WriteLine(ok ? "SELF_TEST_OK" : "SELF_TEST_FAILED");
                Environment.Exit(ok ? 0 : 1);
                return;
            }
            if (args.Length > 0 && args[0] == "--steam-self-test")
            {
                Application.EnableVisualStyles();
                using (var form = new SteamCatalogForm(null))
                {
                    // Reading Handle forces the window to be created without showing it, so
                    // construction and layout errors appear here.
                    var handle = form.Handle;
                    Console.WriteLine(handle != IntPtr.Zero ? "STEAM_TEST_OK" : "STEAM_TEST_FAILED");
                    Environment.Exit(handle != IntPtr.Zero ? 0 : 1);
                }
                return;
            }
            if (args.Length > 0 && args[0] == "--dashboard-self-test")
            {
                Application.EnableVisualStyles();
                using (var form = new GameServerDashboardForm())
                {
                    var handle = form.Handle;
                    Console.WriteLine(handle != IntPtr.Zero ? "DASHBOARD_TEST_OK" : "DASHBOARD_TEST_FAILED");
                    Environment.Exit(handle != IntPtr.Zero ? 0 : 1);
                }
                return;
            }
            if (args.Length > 0 && args[0] == "--schedule-self-test")
            {
                Application.EnableVisualStyles();
                using (var form = new ScheduleForm())
                {
                    var handle = form.Handle;
                    Console.WriteLine(handle != IntPtr.Zero ? "SCHEDULE_TEST_OK" : "SCHEDULE_TEST_FAILED");
                    Environment.Exit(handle != IntPtr.Zero ? 0 : 1);
                }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The language is set before the license dialog opens, so that dialog is translated
            // too.
            Localization.CurrentLanguage = ConfigStore.Load().Language;
            // Runs on every idle pass, so forms and controls built later are translated without
            // any extra call.
            Application.Idle += (s, e) => Localization.ApplyToOpenForms();
            var checkLicense = LicenseManager.Validate();
            if (checkLicense.IsValid == false)
            {
                using (var activation = new LicenseActivationForm())
                {
                    // If activation is cancelled or fails, Main returns and the main form never
                    // opens.
                    if (activation.ShowDialog() != DialogResult.OK) return;
                }
            }
            Application.Run(new MainForm());
        }
    }

    static class ConfigStore
    {
        /// <summary>
        /// Sits beside the executable, which is not necessarily AppPaths.ManagerDirectory.
        /// </summary>
        public static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manager-config.xml");
        /// <summary>
        /// Any read or deserialisation error is swallowed and yields a fresh default config, so
        /// callers never get null.
        /// </summary>
        public static ManagerConfig Load()
        {
            try
            {
                if (!File.Exists(ConfigFile)) return new ManagerConfig();
                using (var f = File.OpenRead(ConfigFile)) return (ManagerConfig)new XmlSerializer(typeof(ManagerConfig)).Deserialize(f);
            }
            catch { return new ManagerConfig(); }
        }
        /// <summary>
        /// File.Create overwrites the whole file. Errors while writing are not caught here and
        /// reach the caller.
        /// </summary>
        public static void Save(ManagerConfig config)
        {
            using (var f = File.Create(ConfigFile)) new XmlSerializer(typeof(ManagerConfig)).Serialize(f, config);
        }
    }

    /// <summary>
    /// German texts are the keys. Every translation first maps a control's current text back to
    /// German, so switching straight from English to Français works: "GAME SERVERS" becomes
    /// "GAMESERVER" and then "SERVEURS DE JEU".
    /// </summary>
    static class Localization
    {
        public static string CurrentLanguage = "Deutsch";
        /// <summary>
        /// The outer dictionary ignores case in language names. The inner German-to-target
        /// dictionaries compare keys exactly.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Texts = BuildTranslations();

        public static void ApplyToOpenForms()
        {
            foreach (Form form in Application.OpenForms) Apply(form);
        }

        /// <summary>
        /// An unknown language name returns without touching any text, so controls keep whatever
        /// language they last had.
        /// </summary>
        public static void Apply(Control root)
        {
            if (string.Equals(CurrentLanguage, "Deutsch", StringComparison.OrdinalIgnoreCase))
            {
                RestoreGerman(root);
                return;
            }
            if (!Texts.TryGetValue(CurrentLanguage, out var language)) return;
            TranslateControl(root, language);
        }

        /// <summary>
        /// Walks the whole control tree and maps every Text back to German. Text boxes hold what
        /// the user typed, such as a server path, and are left as they are.
        /// </summary>
        static void RestoreGerman(Control control)
        {
            if (control is TextBoxBase) return;
            control.Text = FindGermanKey(control.Text);
            foreach (Control child in control.Controls) RestoreGerman(child);
        }

        /// <summary>
        /// Tries an exact whole-text match first. Otherwise it replaces whole words inside the
        /// text, longest German keys first, so "GAMESERVER DEINSTALLIEREN" is handled before
        /// "GAMESERVER" can split it. Text boxes, as in RestoreGerman, are left as they are.
        /// </summary>
        static void TranslateControl(Control control, System.Collections.Generic.Dictionary<string, string> language)
        {
            if (control is TextBoxBase) return;
            string german = FindGermanKey(control.Text);
            if (language.TryGetValue(german, out var translated))
            {
                control.Text = translated;
            }
            else
            {
                string text = german;
                // Each replacement works on the result of the one before, so a shorter key can
                // still match a word inside text that was already translated.
                foreach (var pair in language.OrderByDescending(item => item.Key.Length))
                    text = ReplaceWholeText(text, pair.Key, pair.Value);
                control.Text = text;
            }
            foreach (Control child in control.Controls) TranslateControl(child, language);
        }

        /// <summary>
        /// First pass: a text that is itself a German key comes back unchanged, and if the text
        /// exactly equals a translation in any language, its German key is returned. Second pass: each translated phrase is replaced by its German key as a whole
        /// word. For example, "▣  GAME SERVERS" becomes "▣  GAMESERVER". Text with no known phrase
        /// comes back unchanged.
        /// </summary>
        static string FindGermanKey(string text)
        {
            // When several languages share a translated value, the first matching entry wins.
            // Those entries all map to the same German key, for example "Disco" to "Festplatte".
            foreach (var language in Texts.Values)
            {
                if (language.ContainsKey(text)) return text;
                foreach (var pair in language)
                    if (string.Equals(pair.Value, text, StringComparison.Ordinal)) return pair.Key;
            }
            string result = text;
            foreach (var language in Texts.Values)
            {
                // Pairs whose translation equals the German key, such as "MINECRAFT", are skipped
                // because replacing them would change nothing.
                foreach (var pair in language.OrderByDescending(item => item.Value.Length))
                    if (!string.Equals(pair.Value, pair.Key, StringComparison.Ordinal)) result = ReplaceWholeText(result, pair.Value, pair.Key);
            }
            return result;
        }

        /// <summary>
        /// Replaces oldValue only where it stands as a whole word, meaning no letter or digit
        /// directly before or after it.
        /// </summary>
        static string ReplaceWholeText(string text, string oldValue, string newValue)
        {
            // An empty oldValue would match at every position and never advance, so empty input
            // returns the text unchanged. A null text is returned as null.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldValue)) return text;
            int position = 0;
            var result = new System.Text.StringBuilder();
            while (position < text.Length)
            {
                int found = text.IndexOf(oldValue, position, StringComparison.Ordinal);
                if (found < 0) { result.Append(text.Substring(position)); break; }
                int end = found + oldValue.Length;
                // Example: replacing "START" in "NEUSTART" finds it at index 3 after the letter
                // 'U', so it is not a word start and the match is left alone.
                bool wordStart = found == 0 || !char.IsLetterOrDigit(text[found - 1]);
                bool wordEnd = end == text.Length || !char.IsLetterOrDigit(text[end]);
                // A rejected match is copied unchanged and the search resumes after it, so no
                // shorter overlapping match inside it is tried.
                if (!wordStart || !wordEnd) { result.Append(text.Substring(position, end - position)); position = end; continue; }
                result.Append(text.Substring(position, found - position));
                result.Append(newValue);
                position = end;
            }
            return result.ToString();
        }

        /// <summary>
        /// Runs once, from the static initializer of Texts. An exception here would make
        /// Localization unusable for the whole process.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> BuildTranslations()
        {
            // To add a language, add a key here and use the same name in the config's Language
            // field.
            var languages = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            languages["English"] = Make(
                "Dashboard|Dashboard", "Server-Konsole|Server Console", "Backup erstellen|Create Backup", "Serverordner öffnen|Open Server Folder",
                "Einstellungen|Settings", "Über / Lizenz|About / License", "Steam Gameserver|Steam Game Servers", "Minecraft installieren|Install Minecraft",
                "Import / Export|Import / Export", "Gameserver Settings|Game Server Settings", "AKTUALISIEREN|REFRESH", "START|START", "STOPP|STOP", "NEUSTART|RESTART",
                "DEINSTALLIEREN|UNINSTALL", "START KONFIGURIEREN|CONFIGURE START", "ORDNER ÖFFNEN|OPEN FOLDER", "SCHLIESSEN|CLOSE", "BEENDEN|EXIT",
                "LIZENZ IMPORTIEREN|IMPORT LICENSE", "PC-ID KOPIEREN|COPY PC ID", "SCHLÜSSEL AKTIVIEREN|ACTIVATE KEY", "DATEI AUSWÄHLEN|SELECT FILE", "Lizenzschlüssel:|License key:",
                "Kein Gameserver ausgewählt|No game server selected", "Gameserver|Game Server", "Status|Status", "Port|Port", "Startdatei|Start File", "INSTALLIEREN / VALIDIEREN|INSTALL / VALIDATE",
                "UPDATE|UPDATE", "GAMESERVER DEINSTALLIEREN|UNINSTALL GAME SERVER", "SteamCMD App-ID|SteamCMD App ID", "Installationsordner|Installation Folder",
                "Suche nach Spiel oder App-ID|Search by game or App ID", "ONLINE-DATEN AKTUALISIEREN|REFRESH ONLINE DATA", "Ein Spiel auswählen|Select a game", "Sprache|Language", "SETTINGS|SETTINGS",
                "Speichern|Save", "Abbrechen|Cancel", "GAMESERVER|GAME SERVERS", "DATENSPEICHER|DATASTORES", "BEREITSTELLUNGSLOG|DEPLOYMENT LOG", "ZEITPLAN|SCHEDULE",
                "KONFIGURATION|CONFIGURATION", "DATEIMANAGER|FILE MANAGER", "BACKUPS|BACKUPS", "STEAM-SERVER|STEAM SERVERS", "MINECRAFT|MINECRAFT", "SERVER-SETTINGS|SERVER SETTINGS",
                "FTP-DATEITRANSFER|FTP FILE TRANSFER", "SUPPORT / LIZENZ|SUPPORT / LICENSE", "ADMIN-BEREICH|ADMIN AREA", "HAUPTMENÜ|MAIN MENU", "Server erstellen|Create Server",
                "SERVER ERSTELLEN|CREATE SERVER", "Wähle den Gameserver aus, der installiert werden soll.|Choose the game server to install.", "SERVER INSTALLIEREN|INSTALL SERVER", "Live-Konsole|Live Console",
                "Gameserver-Übersicht|Game Server Overview", "Festplatte|Disk", "Servergröße|Server Size", "Arbeitsspeicher|Memory", "Prozessor|Processor");
            languages["Français"] = Make(
                "Dashboard|Tableau de bord", "Server-Konsole|Console serveur", "Backup erstellen|Créer une sauvegarde", "Serverordner öffnen|Ouvrir le dossier serveur",
                "Einstellungen|Paramètres", "Über / Lizenz|À propos / Licence", "Steam Gameserver|Serveurs Steam", "Minecraft installieren|Installer Minecraft",
                "Import / Export|Importer / Exporter", "Gameserver Settings|Paramètres des serveurs", "AKTUALISIEREN|ACTUALISER", "START|DÉMARRER", "STOPP|ARRÊTER", "NEUSTART|REDÉMARRER",
                "DEINSTALLIEREN|DÉSINSTALLER", "START KONFIGURIEREN|CONFIGURER LE DÉMARRAGE", "ORDNER ÖFFNEN|OUVRIR LE DOSSIER", "SCHLIESSEN|FERMER", "BEENDEN|QUITTER",
                "LIZENZ IMPORTIEREN|IMPORTER LA LICENCE", "PC-ID KOPIEREN|COPIER ID PC", "SCHLÜSSEL AKTIVIEREN|ACTIVER LA CLÉ", "DATEI AUSWÄHLEN|CHOISIR UN FICHIER", "Lizenzschlüssel:|Clé de licence :",
                "Kein Gameserver ausgewählt|Aucun serveur sélectionné", "Gameserver|Serveur de jeu", "Startdatei|Fichier de démarrage", "Sprache|Langue", "GAMESERVER|SERVEURS DE JEU", "DATENSPEICHER|STOCKAGE DE DONNÉES",
                "BEREITSTELLUNGSLOG|JOURNAL DE DÉPLOIEMENT", "ZEITPLAN|PLANIFICATION", "KONFIGURATION|CONFIGURATION", "DATEIMANAGER|GESTIONNAIRE DE FICHIERS", "BACKUPS|SAUVEGARDES",
                "STEAM-SERVER|SERVEURS STEAM", "MINECRAFT|MINECRAFT", "SERVER-SETTINGS|PARAMÈTRES SERVEUR", "FTP-DATEITRANSFER|TRANSFERT FTP", "SUPPORT / LIZENZ|SUPPORT / LICENCE",
                "ADMIN-BEREICH|ZONE ADMIN", "HAUPTMENÜ|MENU PRINCIPAL", "Server erstellen|Créer un serveur", "SERVER ERSTELLEN|CRÉER UN SERVEUR",
                "Wähle den Gameserver aus, der installiert werden soll.|Choisissez le serveur de jeu à installer.", "SERVER INSTALLIEREN|INSTALLER LE SERVEUR", "Live-Konsole|Console en direct",
                "Gameserver-Übersicht|Vue des serveurs", "Festplatte|Disque", "Servergröße|Taille du serveur", "Arbeitsspeicher|Mémoire", "Prozessor|Processeur");
            languages["Español"] = Make(
                "Dashboard|Panel", "Server-Konsole|Consola del servidor", "Backup erstellen|Crear copia de seguridad",
                "Serverordner öffnen|Abrir carpeta del servidor", "Einstellungen|Configuración", "Über / Lizenz|Acerca de / Licencia", "Steam Gameserver|Servidores Steam",
                "Minecraft installieren|Instalar Minecraft", "Import / Export|Importar / Exportar", "Gameserver Settings|Configuración de servidores", "AKTUALISIEREN|ACTUALIZAR",
                "START|INICIAR", "STOPP|DETENER", "NEUSTART|REINICIAR", "DEINSTALLIEREN|DESINSTALAR", "START KONFIGURIEREN|CONFIGURAR INICIO", "ORDNER ÖFFNEN|ABRIR CARPETA",
                "SCHLIESSEN|CERRAR", "BEENDEN|SALIR", "LIZENZ IMPORTIEREN|IMPORTAR LICENCIA", "PC-ID KOPIEREN|COPIAR ID DEL PC", "SCHLÜSSEL AKTIVIEREN|ACTIVAR CLAVE",
                "DATEI AUSWÄHLEN|SELECCIONAR ARCHIVO", "Lizenzschlüssel:|Clave de licencia:", "Kein Gameserver ausgewählt|Ningún servidor seleccionado",
                "Gameserver|Servidor de juego", "Startdatei|Archivo de inicio", "Sprache|Idioma", "GAMESERVER|SERVIDORES DE JUEGO", "DATENSPEICHER|ALMACENAMIENTO", "BEREITSTELLUNGSLOG|REGISTRO DE DESPLIEGUE",
                "ZEITPLAN|PROGRAMACIÓN", "KONFIGURATION|CONFIGURACIÓN", "DATEIMANAGER|GESTOR DE ARCHIVOS", "BACKUPS|COPIAS DE SEGURIDAD", "STEAM-SERVER|SERVIDORES STEAM", "MINECRAFT|MINECRAFT",
                "SERVER-SETTINGS|AJUSTES DEL SERVIDOR", "FTP-DATEITRANSFER|TRANSFERENCIA FTP", "SUPPORT / LIZENZ|SOPORTE / LICENCIA", "ADMIN-BEREICH|ÁREA DE ADMINISTRACIÓN",
                "HAUPTMENÜ|MENÚ PRINCIPAL", "Server erstellen|Crear servidor", "SERVER ERSTELLEN|CREAR SERVIDOR", "Wähle den Gameserver aus, der installiert werden soll.|Elige el servidor de juego que deseas instalar.",
                "SERVER INSTALLIEREN|INSTALAR SERVIDOR", "Live-Konsole|Consola en vivo", "Gameserver-Übersicht|Resumen de servidores", "Festplatte|Disco", "Servergröße|Tamaño del servidor",
                "Arbeitsspeicher|Memoria", "Prozessor|Procesador");
            languages["Italiano"] = Make(
                "Dashboard|Dashboard", "Server-Konsole|Console server", "Backup erstellen|Crea backup", "Serverordner öffnen|Apri cartella server",
                "Einstellungen|Impostazioni", "Über / Lizenz|Informazioni / Licenza", "Steam Gameserver|Server Steam", "Minecraft installieren|Installa Minecraft",
                "Import / Export|Importa / Esporta", "Gameserver Settings|Impostazioni server", "AKTUALISIEREN|AGGIORNA", "START|AVVIA", "STOPP|ARRESTA", "NEUSTART|RIAVVIA",
                "DEINSTALLIEREN|DISINSTALLA", "START KONFIGURIEREN|CONFIGURA AVVIO", "ORDNER ÖFFNEN|APRI CARTELLA", "SCHLIESSEN|CHIUDI", "BEENDEN|ESCI", "LIZENZ IMPORTIEREN|IMPORTA LICENZA",
                "PC-ID KOPIEREN|COPIA ID PC", "SCHLÜSSEL AKTIVIEREN|ATTIVA CHIAVE", "DATEI AUSWÄHLEN|SELEZIONA FILE", "Lizenzschlüssel:|Chiave di licenza:",
                "Kein Gameserver ausgewählt|Nessun server selezionato", "Gameserver|Server di gioco", "Startdatei|File di avvio", "Sprache|Lingua", "GAMESERVER|SERVER DI GIOCO",
                "DATENSPEICHER|ARCHIVI DATI", "BEREITSTELLUNGSLOG|REGISTRO DISTRIBUZIONE", "ZEITPLAN|PIANIFICAZIONE", "KONFIGURATION|CONFIGURAZIONE", "DATEIMANAGER|GESTORE FILE", "BACKUPS|BACKUP",
                "STEAM-SERVER|SERVER STEAM", "MINECRAFT|MINECRAFT", "SERVER-SETTINGS|IMPOSTAZIONI SERVER", "FTP-DATEITRANSFER|TRASFERIMENTO FTP", "SUPPORT / LIZENZ|SUPPORTO / LICENZA",
                "ADMIN-BEREICH|AREA AMMINISTRATORE", "HAUPTMENÜ|MENU PRINCIPALE", "Server erstellen|Crea server", "SERVER ERSTELLEN|CREA SERVER",
                "Wähle den Gameserver aus, der installiert werden soll.|Scegli il server di gioco da installare.", "SERVER INSTALLIEREN|INSTALLA SERVER", "Live-Konsole|Console live",
                "Gameserver-Übersicht|Panoramica server", "Festplatte|Disco", "Servergröße|Dimensione server", "Arbeitsspeicher|Memoria", "Prozessor|Processore");
            return languages;
        }

        /// <summary>
        /// Each entry is "German|translation" and is split at the first '|'. A repeated German key
        /// keeps its last translation. An entry without '|' gives IndexOf -1 and makes Substring
        /// throw.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, string> Make(params string[] entries)
        {
            var dict = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var entry in entries)
            {
                int split = entry.IndexOf('|');
                dict[entry.Substring(0, split)] = entry.Substring(split + 1);
            }
            return dict;
        }
    }

    /// <summary>
    /// The four roots depend on ManagerDirectory. Static fields initialise in the order they are
    /// written, so it must stay declared above them.
    /// </summary>
    static class AppPaths
    {
        /// <summary>
        /// Uses the base folder itself when its name starts with the tool's folder prefix or it
        /// already holds license.xml or manager-config.xml. Otherwise it uses a subfolder with that
        /// prefix. An empty base folder with another name therefore gets
        /// "&lt;base&gt;\VeldeTo-Server-Manager".
        /// </summary>
        static string ResolveManagerDirectory()
        {
            // BaseDirectory ends with a separator, and Path.GetFileName would return an empty name
            // without this trim.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            var name = Path.GetFileName(baseDir);
            if (name.StartsWith("VeldeTo-Server-Manager", StringComparison.OrdinalIgnoreCase) ||
                File.Exists(Path.Combine(baseDir, "license.xml")) ||
                File.Exists(Path.Combine(baseDir, "manager-config.xml")))
                return baseDir;
            return Path.Combine(baseDir, "VeldeTo-Server-Manager");
        }

        public static readonly string ManagerDirectory = ResolveManagerDirectory();
        public static readonly string ServerRoot = Path.Combine(ManagerDirectory, "Server");
        public static readonly string DatastoreRoot = Path.Combine(ManagerDirectory, "Datastores");
        public static readonly string DeploymentLogRoot = Path.Combine(ManagerDirectory, "DeploymentLogs");
        public static readonly string ScheduleRoot = Path.Combine(ManagerDirectory, "Schedules");
    }

    /// <summary>
    /// Holds the result of a license check. IsValid starts false, and every string starts empty
    /// rather than null, so callers such as Main can print Edition or Error directly.
    /// </summary>
    public class LicenseInfo
    {
        public bool IsValid; public bool Updates; public string Error = "";
        public string LicenseId = "", Customer = "", Email = "", Edition = "", Issued = "", Expires = "", Machine = "";
    }
}
