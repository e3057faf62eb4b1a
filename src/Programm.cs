// Program.cs -- Einstieg; das Fenster folgt in Fenster.cs.

using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Entry point and session-wide helpers. Exit codes: 0 for a normal run, a created shortcut or a
/// second start, 1 when the shortcut fails, 2 for a bad command line.
/// </summary>
public static class Programm {
	public const string Titel = "misaZa";
	public const string Version = "1.3.0";
	/// <summary>
	/// The Local prefix keeps the mutex per session, so another logged-on user can run their own
	/// copy.
	/// </summary>
	private const string MutexName = "Local\\misaZa";
	/// <summary>
	/// A separate name lets a demo replay run beside a live instance, while still allowing only one
	/// of each per session.
	/// </summary>
	private const string MutexNameDemo = "Local\\misaZa.Demo";
	// HWND_BROADCAST: alle Fenster oberster Ebene.
	private static readonly IntPtr RundAn = new IntPtr(0xFFFF);
	private const int AlleProzesse = -1;
	[DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
	[DllImport("user32.dll")] private static extern bool PostMessage(IntPtr fenster, uint nachricht, IntPtr w, IntPtr l);
	[DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int prozess);

	// Bleibt 0, wenn die Nachricht nicht registriert werden kann.
	private static uint holenNachricht = 0;
	/// <summary>
	/// Set before the call, so a failed registration is tried only once and later reads return 0.
	/// </summary>
	private static bool holenGeladen = false;
	/// <summary>Nachricht "Fenster nach vorn holen" innerhalb einer Sitzung; 0, wo es sie
	/// nicht gibt.</summary>
	public static uint HolenNachricht {
		get {
			if (!holenGeladen) {
				holenGeladen = true;
				try {
					// The GUID suffix makes the message name unique, so broadcasting it only
					// reaches windows that registered the same name.
					holenNachricht = RegisterWindowMessage("misaZa.NachVornHolen." +
					    "{6c1f0d52-3d7e-4b52-9c45-0aa1d4c0aca1}");
				} catch (DllNotFoundException) {
				} catch (EntryPointNotFoundException) {
				}
			}
			return holenNachricht;
		}
	}

	public static Stream Ressource(string name) {
		return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
	}

	public static string DemoPfad = null;

	/// <summary>
	/// Outside Windows Mono finds neither explorer.exe nor a program for an address, so there
	/// xdg-open opens the folder or page, started directly; returns false on Windows.
	/// </summary>
	public static bool OeffneAusserhalbWindows(string ziel) {
		if (Environment.OSVersion.Platform == PlatformID.Win32NT) return false;
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + ziel + "\"") { UseShellExecute = false });
		return true;
	}

	[STAThread]
	private static int Main(string[] args) {
		// Symbole und Strich müssen für jede Systemskalierung eindeutig verrechnet werden;
		// ohne diese Anweisung hebt die App-Kompatibilität teils alles auf 96 dpi an.
		try { SetProcessDPIAware(); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// Only the first argument is checked here, so any text after --startmenue is ignored.
		if (args.Length > 0 && args[0] == "--startmenue")
			return LegeStartmenueAn();
		if (args.Length > 0 && args[0] == "--demo") {
			string fehler = PruefeDemo(args);
			if (fehler != null) {
				MessageBox.Show(fehler, Titel);
				return 2;
			}
			// Made absolute while the working directory is still the one it was started from;
			// PruefeDemo has already checked the argument count and the file.
			DemoPfad = Path.GetFullPath(args[1]);
		} else if (args.Length > 0) {
			MessageBox.Show("Unbekannter Schalter: " + args[0] +
			                "\nErlaubt sind --startmenue (Verknüpfung im Startmenü anlegen und" +
			                " beenden) und --demo <datei.trc> (Mitschnitt abspielen, ohne" +
			                " Adapter).", Titel);
			return 2;
		}
		// Nur eine Instanz je Sitzung; der Demo-Betrieb hat einen eigenen Mutex.
		bool zuerst;
		// The mutex is held until Starte returns, so a second start sees it for the whole run and
		// brings that window forward instead.
		using (new Mutex(true, DemoPfad != null ? MutexNameDemo : MutexName, out zuerst))
		using (FileStream sperre = SperreUnterMono(DemoPfad != null ? MutexNameDemo : MutexName, ref zuerst)) {
			// Returns 0 because a second start counts as success even when only the message box
			// appears.
			if (!zuerst) { HoleVorhandenes(); return 0; }
			return Starte();
		}
	}

	/// <summary>
	/// Mono shares named mutexes only inside one process, so there a locked file in the temp folder
	/// marks the running instance, per user and X display as the Local prefix is per session;
	/// elsewhere the mutex alone decides and this returns null.
	/// </summary>
	private static FileStream SperreUnterMono(string name, ref bool zuerst) {
		if (Type.GetType("Mono.Runtime") == null || !zuerst) return null;
		FileStream datei = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '.') + "." +
		    Environment.UserName + Environment.GetEnvironmentVariable("DISPLAY") + ".sperre"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
		try { datei.Lock(0, 1); } catch (IOException) { datei.Dispose(); zuerst = false; return null; }
		return datei;
	}

	/// <summary>misaZa.exe --demo datei.trc: prüft, dass die Datei da ist, BEVOR die Fensterkette
	/// hochfährt.</summary>
	private static string PruefeDemo(string[] args) {
		if (args.Length != 2)
			return "--demo braucht genau einen Dateinamen: misaZa.exe --demo <datei.trc>";
		try {
			// File.Exists returns false rather than throwing for most bad paths; the catch handles
			// the ArgumentException case.
			if (!File.Exists(args[1])) return "Die Demo-Datei gibt es nicht:\n" + args[1];
		} catch (ArgumentException) {
			return "Der Dateiname ist ungültig:\n" + args[1];
		}
		return null;
	}

	// Verknüpfung anlegen und ausdrücklich beenden.
	private static int LegeStartmenueAn() {
		try {
			string pfad = Startmenue.Anlegen();
			MessageBox.Show("Verknüpfung angelegt:\n" + pfad, Titel,
			                MessageBoxButtons.OK, MessageBoxIcon.Information);
			return 0;
		} catch (Exception ex) {
			// Only the expected failures of creating a shortcut (COM, file system, access, a
			// failed COM cast, the empty path of an unnamed Programs folder) become a warning;
			// any other exception is rethrown.
			if (!(ex is System.Runtime.InteropServices.COMException) &&
			    !(ex is IOException) && !(ex is UnauthorizedAccessException) &&
			    !(ex is InvalidCastException) && !(ex is ArgumentException)) throw;
			MessageBox.Show("Die Verknüpfung konnte nicht angelegt werden:\n" + ex.Message, Titel,
			                MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return 1;
		}
	}

	/// <summary>Fehlermeldung mit dem Titel des Programms.</summary>
	public static void ZeigeNotfall(string text) {
		MessageBox.Show(text, Titel, MessageBoxButtons.OK, MessageBoxIcon.Error);
	}

	// ------------------------------------------------------------------
	// Zweiter Start und Abstürze

	/// <summary>Zweiter Start: das bestehende Fenster per Rundnachricht nach vorn holen; gelingt
	/// das nicht, erscheint eine Meldung.</summary>
	private static void HoleVorhandenes() {
		bool gezielt = false;
		try {
			uint nachricht = HolenNachricht;
			if (nachricht != 0) {
				// The running instance may only take the foreground if this process allows it, and
				// this has to happen before the broadcast.
				AllowSetForegroundWindow(AlleProzesse);
				// PostMessage does not wait, so success only means the message was queued, not
				// that a window reacted.
				gezielt = PostMessage(RundAn, nachricht, IntPtr.Zero, IntPtr.Zero);
			}
		} catch (DllNotFoundException) {
		} catch (EntryPointNotFoundException) {
		}
		// A zero message ID or a failed post falls back to a plain notice, so a second start is
		// never silent.
		if (!gezielt)
			MessageBox.Show("Das Programm läuft bereits.", Titel,
			                MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	private static int Starte() {
		// Ausnahmen während des Meldungslaufs (Timer, Klicks) landen im Fenster statt in einem
		// stummen Absturz.
		Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		Application.ThreadException += delegate(object s, ThreadExceptionEventArgs a) {
			Fenster f = Fenster.Aktuell;
			if (f != null) f.MeldeFehler(a.Exception);
			else MessageBox.Show("misaZa konnte nicht starten. Starten Sie das Programm neu." +
			                     " Bleibt es so, geben Sie diese Meldung weiter:\n" +
			                     a.Exception.Message, Titel,
			                     MessageBoxButtons.OK, MessageBoxIcon.Error);
		};
		AppDomain.CurrentDomain.UnhandledException +=
			delegate(object s, UnhandledExceptionEventArgs a) {
				// The as-cast gives null for a non-Exception object, so Notfall must accept null.
				Fenster.Notfall(a.ExceptionObject as Exception);
		};
		Application.Run(new Fenster());
		// The cleanup calls run only after Application.Run returns normally, once the main window
		// has closed.
		Schriften.Aufraeumen();
		Symbole.Aufraeumen();
		Tipp.Aufraeumen();
		return 0;
	}
}
