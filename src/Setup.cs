/*
 * A single-file Windows installer and uninstaller: the app's files ride inside the executable as
 * manifest resources whose names start with "payload.". Main picks a string table from the Windows
 * UI language, reads the flags, and either runs a silent install, opens the wizard, or goes into
 * uninstall mode. Install and the wizard both extract the payload, copy this executable into the
 * folder as the uninstaller, create shortcuts and write the HKLM uninstall key that DefaultFolder
 * and Uninstall read back. Uninstall runs twice: the installed copy relaunches itself from %TEMP%
 * with /stage2, and that temp copy does the removal and then schedules its own deletion through
 * Finish. Exit codes are shared throughout: 0 done, 1 cancelled by the user, 2 app running during
 * a silent run, 3 an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Tunvex.Installer
{
    /// <summary>
    /// Tunvex Setup: the single-file installer people double-click.
    ///
    /// Setup.exe carries every app file as an embedded resource. Running it
    /// opens a small wizard; running it with /uninstall (the Apps & features
    /// entry we register) removes everything through a copy of itself, so the
    /// install folder can be deleted too.
    ///
    /// Flags, for programs and administrations:
    ///   /S                 silent: no window, exits with 0 on success
    ///   /DIR="X:\Folder"   install folder
    ///   /DESKTOP           add a desktop shortcut
    ///   /UNINSTALL [/S]    remove the app
    /// </summary>
    static class Setup
    {
        /// <summary>
        /// Besides display text, this name is the leaf of the default folder, the shortcut file
        /// names, the ProgramData folder removed with the user's data, and the folder name the
        /// Browse button appends.
        /// </summary>
        const string Name = "Tunvex";
        const string Publisher = "Harbor Lane Software";
        /// <summary>
        /// Used three ways: the resource "payload." + AppExe is read for the version, the extracted
        /// file of that name is the shortcut and DisplayIcon target, and it is what Launch starts.
        /// </summary>
        const string AppExe = "Tunvex.exe";
        /// <summary>
        /// Both the file name the installer copies itself to and the name that, when the running
        /// executable has it, switches Main into uninstall mode.
        /// </summary>
        const string Uninstaller = "Uninstall.exe";
        /// <summary>
        /// Setup never creates this mutex; AppIsRunning only checks whether one with this name
        /// exists.
        /// </summary>
        const string RunningMutex = "Tunvex.SingleInstance";
        /// <summary>
        /// Always opened in the 64-bit registry view, so Install, DefaultFolder and Uninstall all
        /// see the same key.
        /// </summary>
        const string UninstallKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tunvex";

        /// <summary>
        /// Every line this setup speaks, in five languages.
        /// English stays the fallback: a culture we have no word for installs
        /// and removes the app in English.
        /// </summary>
        static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>();
        /// <summary>
        /// The active table, indexed by W. The static constructor sets it to English before
        /// anything can call Say, and PickLanguage may swap it.
        /// </summary>
        static string[] words;

        /// <summary>
        /// Running here guarantees Say works even if Main fails before PickLanguage has run.
        /// </summary>
        static Setup()
        {
            RegisterWords();
            words = Words["en"];
        }

        /// <summary>
        /// Each value is an index into every array in RegisterWords, and all five arrays hold these
        /// 14 strings in this order. A new member needs a string at the same position in every
        /// language, or Say throws for that language.
        /// </summary>
        enum W
        {
            Title, Intro, Folder, Browse, Desktop, Launch, Install, Cancel,
            Running, Failed, RemoveTitle, RemoveAsk, RemoveData, Removed
        }

        /// <summary>
        /// Fills the {0}, {1} placeholders from args; for example Say(W.Intro, Name, "2.4.1") fills
        /// both. Passing fewer args than the string has placeholders throws a FormatException.
        /// </summary>
        static string Say(W which, params object[] args)
        {
            return string.Format(words[(int)which], args);
        }

        /// <summary>
        /// Chooses a language from Windows itself. There is no in-app switch
        /// this early, and an installer has no other preference to read.
        /// </summary>
        static void PickLanguage()
        {
            string[] chosen;
            // Only the two-letter code counts, so fr-CA and fr-FR both get French, while a
            // language without an entry, such as ja, leaves English in place.
            if (Words.TryGetValue(CultureInfo.CurrentUICulture
                    .TwoLetterISOLanguageName.ToLowerInvariant(), out chosen))
            {
                words = chosen;
            }
        }

        /// <summary>
        /// Keys are lower-case two-letter ISO codes, matching what PickLanguage looks up.
        /// </summary>
        static void RegisterWords()
        {
            Words["en"] = new[]
            {
                "{0} Setup",
                "This installs {0} {1} on this PC, for every user.",
                "Install in:",
                "Browse…",
                "Create a desktop shortcut",
                "Start {0} when setup finishes",
                "Install",
                "Cancel",
                "{0} is running. Close it, then choose Retry.",
                "Setup could not finish:",
                "Remove {0}",
                "Remove {0} from this PC?\n\n" +
                "The Windows settings changed with {0} stay as they are. To put " +
                "them back, open {0} and use \"Undo everything\" before removing it.",
                "Also delete the backups and preferences of {0}?\n\n" +
                "Choose No if settings changed with {0} are still in place: Undo " +
                "needs those backups if you install it again.",
                "{0} was removed."
            };
            Words["fr"] = new[]
            {
                "Installation de {0}",
                "Ce programme installe {0} {1} sur ce PC, pour tous les utilisateurs.",
                "Installer dans :",
                "Parcourir…",
                "Créer un raccourci sur le Bureau",
                "Lancer {0} à la fin de l'installation",
                "Installer",
                "Annuler",
                "{0} est en cours d'exécution. Fermez-le, puis choisissez Réessayer.",
                "L'installation n'a pas pu se terminer :",
                "Désinstaller {0}",
                "Supprimer {0} de ce PC ?\n\n" +
                "Les réglages Windows modifiés avec {0} restent tels quels. Pour les " +
                "remettre, ouvrez {0} et utilisez « Tout annuler » avant de le désinstaller.",
                "Supprimer aussi les sauvegardes et les préférences de {0} ?\n\n" +
                "Choisissez Non si des réglages modifiés avec {0} sont encore en place : " +
                "Annuler a besoin de ces sauvegardes si vous le réinstallez.",
                "{0} a été désinstallé."
            };
            Words["tr"] = new[]
            {
                "{0} Kurulumu",
                "Bu program {0} {1} sürümünü bu bilgisayara, tüm kullanıcılar için kurar.",
                "Kurulum klasörü:",
                "Gözat…",
                "Masaüstü kısayolu oluştur",
                "Kurulum bitince {0} uygulamasını başlat",
                "Kur",
                "İptal",
                "{0} çalışıyor. Kapatın, sonra Yeniden Dene'yi seçin.",
                "Kurulum tamamlanamadı:",
                "{0} uygulamasını kaldır",
                "{0} bu bilgisayardan kaldırılsın mı?\n\n" +
                "{0} ile değiştirilen Windows ayarları olduğu gibi kalır. Onları geri " +
                "almak için kaldırmadan önce {0} uygulamasını açıp \"Hepsini geri al\" düğmesini kullanın.",
                "{0} yedekleri ve tercihleri de silinsin mi?\n\n" +
                "{0} ile değiştirilen ayarlar hâlâ yerindeyse Hayır'ı seçin: " +
                "yeniden kurarsanız Geri al bu yedeklere ihtiyaç duyar.",
                "{0} kaldırıldı."
            };
            Words["de"] = new[]
            {
                "{0} Setup",
                "Dieses Programm installiert {0} {1} auf diesem PC, für alle Benutzer.",
                "Installieren in:",
                "Durchsuchen…",
                "Desktopverknüpfung erstellen",
                "{0} nach dem Setup starten",
                "Installieren",
                "Abbrechen",
                "{0} wird gerade ausgeführt. Schließen Sie es und wählen Sie dann Wiederholen.",
                "Das Setup konnte nicht abgeschlossen werden:",
                "{0} entfernen",
                "{0} von diesem PC entfernen?\n\n" +
                "Die mit {0} geänderten Windows-Einstellungen bleiben, wie sie sind. Um sie " +
                "zurückzusetzen, öffnen Sie {0} und verwenden Sie vor dem Entfernen " +
                "„Alles rückgängig machen“.",
                "Auch die Sicherungen und Einstellungen von {0} löschen?\n\n" +
                "Wählen Sie Nein, wenn mit {0} geänderte Einstellungen noch aktiv sind: " +
                "„Rückgängig“ braucht diese Sicherungen, falls Sie es erneut installieren.",
                "{0} wurde entfernt."
            };
            Words["es"] = new[]
            {
                "Instalación de {0}",
                "Este programa instala {0} {1} en este PC, para todos los usuarios.",
                "Instalar en:",
                "Examinar…",
                "Crear un acceso directo en el escritorio",
                "Iniciar {0} al terminar la instalación",
                "Instalar",
                "Cancelar",
                "{0} se está ejecutando. Ciérralo y luego elige Reintentar.",
                "La instalación no pudo completarse:",
                "Desinstalar {0}",
                "¿Quitar {0} de este PC?\n\n" +
                "Los ajustes de Windows cambiados con {0} se quedan como están. Para " +
                "restaurarlos, abre {0} y usa «Deshacer todo» antes de desinstalarlo.",
                "¿Eliminar también las copias de seguridad y las preferencias de {0}?\n\n" +
                "Elige No si todavía hay ajustes cambiados con {0}: Deshacer necesita esas " +
                "copias si vuelves a instalarlo.",
                "{0} se ha desinstalado."
            };
        }

        /// <summary>
        /// WinForms windows and the COM folder dialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            PickLanguage();

            var silent = false;
            var uninstall = false;
            var stage2 = false;
            var desktop = false;
            string dir = null;

            // Matching is case-insensitive, unknown arguments are ignored and a repeated /dir=
            // keeps the last one. The /dir= value keeps its original case and loses surrounding
            // quotes, so /DIR="D:\Apps\X" yields D:\Apps\X. /stage2 is only ever passed by
            // Uninstall when it relaunches its temp copy.
            foreach (var raw in args)
            {
                var a = raw.Trim();
                var low = a.ToLowerInvariant();
                if (low == "/s" || low == "/silent") { silent = true; }
                else if (low == "/uninstall") { uninstall = true; }
                else if (low == "/stage2") { stage2 = true; }
                else if (low == "/desktop") { desktop = true; }
                else if (low.StartsWith("/dir=")) { dir = a.Substring(5).Trim('"'); }
            }

            // Both calls have to come before the first window, message boxes included;
            // SetCompatibleTextRenderingDefault throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Started under the uninstaller name, behave as the uninstaller.
            var selfName = Path.GetFileName(Application.ExecutablePath);
            // So starting the installed Uninstall.exe without any flags still removes the app.
            if (string.Equals(selfName, Uninstaller, StringComparison.OrdinalIgnoreCase))
            {
                uninstall = true;
            }

            try
            {
                // Checked first, so /uninstall outweighs any install flags given with it.
                if (uninstall) { return Uninstall(silent, stage2); }

                if (silent) { return Install(dir ?? DefaultFolder(), desktop, true); }

                // The wizard runs the install itself; Result is still 1 if it is closed without a
                // successful install.
                var form = new SetupForm(dir ?? DefaultFolder());
                Application.Run(form);
                return form.Result;
            }
            catch (Exception ex)
            {
                // Silent runs report failures only through exit code 3.
                if (!silent)
                {
                    MessageBox.Show(Say(W.Failed) + "\n\n" + ex.Message,
                        Say(W.Title, Name),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return 3;
            }
        }

        /// <summary>
        /// Where to install: the folder an earlier install used, else
        /// %ProgramFiles%\Tunvex.
        /// </summary>
        static string DefaultFolder()
        {
            // A missing key, an empty InstallLocation or any registry error falls back to Program
            // Files, so a reinstall lands where the last install went.
            try
            {
                using (var reg = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = reg.OpenSubKey(UninstallKey))
                {
                    var loc = key == null ? null : key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(loc)) { return loc; }
                }
            }
            catch { }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Name);
        }

        /// <summary>The app's version, read from the app itself.</summary>
        public static string PackedVersion()
        {
            try
            {
                using (var s = typeof(Setup).Assembly
                    .GetManifestResourceStream("payload." + AppExe))
                {
                    var bits = new byte[s.Length];
                    s.Read(bits, 0, bits.Length);
                    var v = Assembly.ReflectionOnlyLoad(bits).GetName().Version;
                    return v.Major + "." + v.Minor + "." + v.Build;
                }
            }
            catch { return ""; }
        }

        static bool AppIsRunning()
        {
            Mutex m;
            // Only tests whether the mutex exists; the handle is released at once so setup never
            // keeps it alive.
            if (!Mutex.TryOpenExisting(RunningMutex, out m)) { return false; }
            m.Dispose();
            return true;
        }

        /// <summary>
        /// Start Menu Programs for all users; Install and Uninstall both use this property, so they
        /// always agree on the path.
        /// </summary>
        static string StartMenuLink
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonPrograms), Name + ".lnk");
            }
        }

        /// <summary>
        /// Public desktop for all users. Uninstall deletes it whether or not it was ever created.
        /// </summary>
        static string DesktopLink
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonDesktopDirectory), Name + ".lnk");
            }
        }

        /// <summary>WScript.Shell reaches shortcut objects without a reference.</summary>
        static void MakeLink(string link, string target, string folder)
        {
            // Late binding through dynamic drives the COM shortcut object; the link starts in the
            // install folder.
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            dynamic shortcut = shell.CreateShortcut(link);
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = folder;
            shortcut.Description = Name;
            shortcut.Save();
        }

        public static int Install(string folder, bool desktop, bool silent)
        {
            // Makes a relative or typed path absolute against the current directory; an invalid
            // path throws here, before anything is written.
            folder = Path.GetFullPath(folder);

            // Never write into a running app. Waiting on Retry keeps the
            // installer honest: the wizard can explain, not just fail.
            while (AppIsRunning())
            {
                // A silent run can't ask, so it gives up with 2; in the dialog, Cancel gives 1.
                if (silent) { return 2; }
                var again = MessageBox.Show(Say(W.Running, Name),
                    Say(W.Title, Name), MessageBoxButtons.RetryCancel, MessageBoxIcon.Information);
                if (again != DialogResult.Retry) { return 1; }
            }

            Directory.CreateDirectory(folder);

            var size = 0L;
            var asm = typeof(Setup).Assembly;
            // Only resources named "payload.*" are files. The prefix is dropped, and
            // "payload.legal.X.txt" becomes legal\X.txt; every other name, such as "payload." +
            // AppExe, lands directly in the folder with its remaining dots intact. Existing files
            // are overwritten, and size sums the bytes written.
            foreach (var resource in asm.GetManifestResourceNames())
            {
                if (!resource.StartsWith("payload.")) { continue; }

                var inside = resource.Substring("payload.".Length);
                if (inside.StartsWith("legal."))
                {
                    inside = Path.Combine("legal", inside.Substring("legal.".Length));
                }

                var target = Path.Combine(folder, inside);
                // Needed for the legal subfolder; for flat files it is the folder already made.
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                using (var from = asm.GetManifestResourceStream(resource))
                using (var to = File.Create(target))
                {
                    from.CopyTo(to);
                    size += to.Length;
                }
            }

            // The uninstaller is this very program; copying it avoids a second
            // embedded copy of the same bits.
            var uninstaller = Path.Combine(folder, Uninstaller);
            // When the installed uninstaller itself runs Install, copying the file onto itself
            // would fail, so the copy is skipped; its size is counted either way.
            if (!string.Equals(Application.ExecutablePath, uninstaller,
                StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(Application.ExecutablePath, uninstaller, true);
            }
            size += new FileInfo(uninstaller).Length;

            var appExe = Path.Combine(folder, AppExe);
            MakeLink(StartMenuLink, appExe, folder);
            if (desktop) { MakeLink(DesktopLink, appExe, folder); }

            using (var reg = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = reg.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", Name);
                key.SetValue("DisplayVersion", PackedVersion());
                key.SetValue("Publisher", Publisher);
                key.SetValue("DisplayIcon", appExe);
                key.SetValue("InstallLocation", folder);
                // The path is quoted so folders with spaces work when Apps & features starts it.
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /S");
                // Apps & features expects kilobytes as a DWORD; 5,300,000 bytes becomes 5175.
                key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
                // These hide the Modify and Repair buttons, which this setup has no mode for.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            return 0;
        }

        public static void Launch(string folder)
        {
            // The install already succeeded, so a failure to start the app is ignored.
            try
            {
                var p = new ProcessStartInfo(Path.Combine(folder, AppExe));
                p.WorkingDirectory = folder;
                Process.Start(p);
            }
            catch { }
        }

        /// <summary>
        /// Two stage: a copy of the uninstaller runs from %TEMP% and deletes
        /// the install folder, which this process is still sitting in when it
        /// starts.
        /// </summary>
        static int Uninstall(bool silent, bool stage2)
        {
            // The registered folder wins; without one, the folder of the running executable is
            // used.
            var folder = string.Empty;
            using (var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = reg.OpenSubKey(UninstallKey))
            {
                if (key != null) { folder = key.GetValue("InstallLocation") as string; }
            }

            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.GetDirectoryName(Application.ExecutablePath);
            }

            // Stage 1 copies this executable to %TEMP% under a name made unique by eight hex
            // characters of a new GUID and starts it with /stage2, forwarding /S. It returns 0
            // without waiting, so the caller's code is stage 1's; removal's result is the temp
            // copy's exit code.
            if (!stage2)
            {
                var temp = Path.Combine(Path.GetTempPath(),
                    "Tunvex-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(Application.ExecutablePath, temp, true);
                var p = new ProcessStartInfo(temp, "/uninstall /stage2" + (silent ? " /S" : ""));
                p.UseShellExecute = false;
                Process.Start(p);
                return 0;
            }

            // Silent removal never deletes user data. The data question defaults to No (Button2),
            // so pressing Enter keeps the backups.
            var removeData = false;
            if (!silent)
            {
                if (MessageBox.Show(Say(W.RemoveAsk, Name), Say(W.RemoveTitle, Name),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return Finish(1);
                }

                removeData = MessageBox.Show(Say(W.RemoveData, Name),
                    Say(W.RemoveTitle, Name), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }

            // Same wait as Install, but exits through Finish so the temp copy still cleans itself
            // up.
            while (AppIsRunning())
            {
                if (silent) { return Finish(2); }

                var again = MessageBox.Show(Say(W.Running, Name),
                    Say(W.RemoveTitle, Name), MessageBoxButtons.RetryCancel,
                    MessageBoxIcon.Information);
                if (again != DialogResult.Retry) { return Finish(1); }
            }

            TryDelete(StartMenuLink);
            TryDelete(DesktopLink);

            // Only known files go: the app executable, the uninstaller and legal\*.txt. Folders
            // are removed only when empty afterwards, so anything else inside keeps the install
            // folder.
            if (Directory.Exists(folder))
            {
                TryDelete(Path.Combine(folder, AppExe));
                TryDelete(Path.Combine(folder, Uninstaller));

                var legal = Path.Combine(folder, "legal");
                if (Directory.Exists(legal))
                {
                    foreach (var f in Directory.GetFiles(legal, "*.txt")) { TryDelete(f); }
                    TryRemoveEmpty(legal);
                }
                TryRemoveEmpty(folder);
            }

            using (var reg = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // The false argument means an already missing key does not throw.
                reg.DeleteSubKeyTree(UninstallKey, false);
            }

            if (removeData)
            {
                // The ProgramData folder named after the app, removed with everything in it;
                // failures are ignored so removal still reports success.
                var programData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name);
                try { if (Directory.Exists(programData)) { Directory.Delete(programData, true); } }
                catch { }
            }

            if (!silent)
            {
                MessageBox.Show(Say(W.Removed, Name), Say(W.RemoveTitle, Name),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return Finish(0);
        }

        /// <summary>A copy running from %TEMP% has itself deleted once it exits.</summary>
        static int Finish(int code)
        {
            // Only the temp copy from stage 2 matches the temp path; the installed uninstaller
            // returns the code with nothing else done.
            var self = Application.ExecutablePath;
            try
            {
                // A running executable can't delete itself, so a hidden cmd pings the loopback
                // address three times, about two seconds, to let this process exit and release the
                // file, then deletes it.
                if (self.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                {
                    // Let this process exit, then delete the copy.
                    var p = new ProcessStartInfo(
                        Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                        "/c ping 127.0.0.1 -n 3 >nul & del /q \"" + self + "\"");
                    p.CreateNoWindow = true;
                    p.UseShellExecute = false;
                    Process.Start(p);
                }
            }
            catch { }

            return code;
        }

        /// <summary>
        /// Gives up quietly after the last try. A missing file counts as done.
        /// </summary>
        static void TryDelete(string file)
        {
            // The app may hold a file open for a moment after it closed.
            for (var i = 0; i < 20; i++)
            {
                try { if (File.Exists(file)) { File.Delete(file); } return; }
                catch { Thread.Sleep(150); }
            }
        }

        static void TryRemoveEmpty(string folder)
        {
            // Non-recursive: removes the folder only if nothing is left in it, and ignores any
            // error.
            try { if (Directory.GetFileSystemEntries(folder).Length == 0) { Directory.Delete(folder); } }
            catch { }
        }

        /// <summary>The wizard the Setup.exe program opens when double-clicked.</summary>
        class SetupForm : Form
        {
            readonly TextBox folderBox;
            readonly CheckBox desktopBox, launchBox;
            readonly Button installButton;
            /// <summary>
            /// Read by Main after Application.Run returns. It stays 1 unless OnInstall stores a
            /// code.
            /// </summary>
            public int Result = 1;

            /// <summary>
            /// A fixed dark palette; Panel also fills the folder box and the plain buttons.
            /// </summary>
            static readonly Color Back = Color.FromArgb(15, 19, 26);
            static readonly Color Panel = Color.FromArgb(24, 30, 40);
            static readonly Color Ink = Color.FromArgb(232, 237, 243);
            static readonly Color Soft = Color.FromArgb(150, 162, 178);
            static readonly Color Accent = Color.FromArgb(53, 224, 161);

            public SetupForm(string folder)
            {
                Text = Say(W.Title, Setup.Name);
                Font = new Font("Segoe UI", 9.5f);
                // The fixed pixel positions below are scaled with the font on high-DPI screens.
                AutoScaleMode = AutoScaleMode.Font;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(520, 300);
                BackColor = Back; ForeColor = Ink;
                // Uses the setup executable's own icon; if that can't be read, the form keeps its
                // default.
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                var title = new Label { Text = Setup.Name, Font = new Font("Segoe UI Semibold", 20f),
                    ForeColor = Ink, AutoSize = true, Location = new Point(24, 20) };
                var sub = new Label { Text = Say(W.Intro, Setup.Name, PackedVersion()), ForeColor = Soft,
                    AutoSize = false, Location = new Point(26, 66), Size = new Size(470, 40) };

                var label = new Label { Text = Say(W.Folder), ForeColor = Soft,
                    AutoSize = true, Location = new Point(26, 112) };
                folderBox = new TextBox { Text = folder, Location = new Point(28, 134),
                    Size = new Size(352, 26), BackColor = Panel, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle };
                var pick = Flat(Say(W.Browse), false);
                pick.Location = new Point(390, 132); pick.Size = new Size(106, 28);
                // The folder dialog starts at the current text. Unless the chosen folder is
                // already named after the app, its name is appended: D:\Apps becomes
                // D:\Apps\<Name>, while D:\Apps\<Name>\ stays as is. Text typed into the box by
                // hand is not adjusted.
                pick.Click += delegate
                {
                    using (var dialog = new FolderBrowserDialog())
                    {
                        dialog.SelectedPath = folderBox.Text;
                        if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                        var chosen = dialog.SelectedPath;
                        // Keep a dedicated folder out of the user's own roots.
                        if (!string.Equals(Path.GetFileName(chosen.TrimEnd('\\')), Setup.Name,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            chosen = Path.Combine(chosen, Setup.Name);
                        }
                        folderBox.Text = chosen;
                    }
                };

                desktopBox = new CheckBox { Text = Say(W.Desktop), AutoSize = true,
                    Location = new Point(28, 178), ForeColor = Ink };
                // Checked by default, so a finished install starts the app unless the user opts
                // out.
                launchBox = new CheckBox { Text = Say(W.Launch, Setup.Name), AutoSize = true,
                    Location = new Point(28, 204), ForeColor = Ink, Checked = true };

                installButton = Flat(Say(W.Install), true);
                installButton.Location = new Point(270, 250); installButton.Size = new Size(120, 32);
                installButton.Click += OnInstall;

                var cancel = Flat(Say(W.Cancel), false);
                cancel.Location = new Point(400, 250); cancel.Size = new Size(96, 32);
                cancel.Click += delegate { Close(); };

                // Enter installs and Esc cancels.
                AcceptButton = installButton; CancelButton = cancel;
                Controls.AddRange(new Control[] { title, sub, label, folderBox, pick,
                    desktopBox, launchBox, installButton, cancel });
            }

            /// <summary>
            /// Primary buttons get the accent fill with near-black text; the rest use the panel
            /// color with a gray border.
            /// </summary>
            static Button Flat(string text, bool primary)
            {
                var b = new Button { Text = text, FlatStyle = FlatStyle.Flat,
                    UseVisualStyleBackColor = false };
                b.BackColor = primary ? Accent : Panel;
                b.ForeColor = primary ? Color.FromArgb(8, 20, 15) : Ink;
                b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(52, 62, 78);
                return b;
            }

            /// <summary>
            /// Install runs synchronously on the UI thread, so the button is disabled and a wait
            /// cursor shown until it returns.
            /// </summary>
            void OnInstall(object sender, EventArgs e)
            {
                installButton.Enabled = false;
                Cursor = Cursors.WaitCursor;
                try
                {
                    var folder = folderBox.Text.Trim();
                    var code = Setup.Install(folder, desktopBox.Checked, false);
                    Result = code;
                    // A nonzero code, for instance 1 after Cancel at the running-app prompt, keeps
                    // the wizard open so the user can try again.
                    if (code != 0) { return; }

                    // GetFullPath resolves the folder the same way Install did, so the launched
                    // path matches the installed one.
                    if (launchBox.Checked) { Setup.Launch(Path.GetFullPath(folder)); }
                    Close();
                }
                catch (Exception ex)
                {
                    // Exceptions from Install, such as a denied write, are shown here and the
                    // wizard stays open; Result stays 3 unless a later attempt changes it.
                    Result = 3;
                    MessageBox.Show(this, Say(W.Failed) + "\n\n" + ex.Message,
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on every exit from the handler, including after Close, so the button is
                    // usable again if the wizard stays open.
                    Cursor = Cursors.Default;
                    installButton.Enabled = true;
                }
            }
        }
    }
}
