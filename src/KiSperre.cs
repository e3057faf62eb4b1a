using System;
using System.IO;
using System.Threading;

/// <summary>Die Systemsperre der KI-Anbindung: ein benannter Mutex, damit Anmelden, Auffrischen, Speichern und Abmelden auch über mehrere misaZa-Fenster und -Prozesse hinweg nacheinander laufen.</summary>
public sealed class KiSperre : IDisposable {
    /// <summary>«Local\» gilt für die Sitzung des angemeldeten Windows-Benutzers, wie die Ablage, die die Sperre schützt.</summary>
    private const string Name = "Local\\misaZa-KI";
    private const string NichtVerfuegbar = "Die KI-Anmeldung ist gerade nicht zugänglich (Systemsperre). Bitte versuchen Sie es erneut.";

    private Mutex mutex;

    private KiSperre(Mutex m) {
        mutex = m;
    }

    /// <summary>Wartet auf die Sperre, bis sie frei ist oder der Aufrufer abbricht; ein Abbruch endet als KiAusnahme mit Abbruch.</summary>
    public static KiSperre Betrete(CancellationToken abbruch) {
        Mutex m = Oeffne();
        bool erhalten = false;
        try {
            try {
                if (!abbruch.CanBeCanceled) {
                    m.WaitOne();
                } else if (WaitHandle.WaitAny(new WaitHandle[] { m, abbruch.WaitHandle }) != 0) {
                    throw new KiAusnahme(KiFehler.Netz(KiNetzArt.Abbruch));
                }
            } catch (AbandonedMutexException) {
                // A process that ended while holding the lock leaves it abandoned; the wait still
                // grants ownership, and the stored file is written atomically, so going on is
                // safe.
            }
            erhalten = true;
            return new KiSperre(m);
        } finally {
            if (!erhalten) {
                m.Dispose();
            }
        }
    }

    /// <summary>Nimmt die Sperre nur, wenn sie sofort frei ist; sonst null.</summary>
    public static KiSperre Probiere() {
        Mutex m = Oeffne();
        bool erhalten;
        try {
            erhalten = m.WaitOne(0);
        } catch (AbandonedMutexException) {
            erhalten = true;
        }
        if (!erhalten) {
            m.Dispose();
            return null;
        }
        return new KiSperre(m);
    }

    private static Mutex Oeffne() {
        try {
            return new Mutex(false, Name);
        } catch (UnauthorizedAccessException) {
            throw new KiAusnahme(KiFehler.Einfach(NichtVerfuegbar));
        } catch (IOException) {
            throw new KiAusnahme(KiFehler.Einfach(NichtVerfuegbar));
        } catch (WaitHandleCannotBeOpenedException) {
            throw new KiAusnahme(KiFehler.Einfach(NichtVerfuegbar));
        }
    }

    /// <summary>Gibt die Sperre frei; muss im selben Faden geschehen, der sie betreten hat (using-Block).</summary>
    public void Dispose() {
        if (mutex == null) {
            return;
        }
        // The named mutex counts nested entries of one thread, so an inner using block releases
        // only its own entry and the outer one still holds the lock.
        mutex.ReleaseMutex();
        mutex.Dispose();
        mutex = null;
    }
}
