using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono is not safe with windows built on several test threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[Collection("Oberflaeche")]
public class StartTests
{
    [Fact]
    public void FensterStartetMitSeitenUndSchliesst()
    {
        Fenster f = new Fenster();
        bool gezeigt = false;
        string fehlt = null;
        Timer t = new Timer { Interval = 1500 };
        t.Tick += (s, e) =>
        {
            t.Stop();
            gezeigt = f.Visible;
            // Sidebar with its seven pages: every page name stands as a button in the window.
            foreach (string seite in new[] { "Start", "Aufnahme", "Mitschnitte", "Protokoll", "Live-Protokoll", "Einstellungen", "Info" })
                if (!Finde(f, seite)) fehlt = seite;
            f.Close();
        };
        f.Shown += (s, e) => t.Start();
        Application.Run(f);
        Assert.True(gezeigt);
        Assert.True(f.IsDisposed);
        Assert.Same(f, Fenster.Aktuell);
        Assert.Null(fehlt);
    }

    static bool Finde(Control c, string text)
    {
        if (c.Text == text) return true;
        foreach (Control k in c.Controls)
            if (Finde(k, text)) return true;
        return false;
    }
}
