using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Regeln der Fensterbausteine: das Mausrad geht an die rollbare Fläche unter dem Zeiger, der
// Dialog liefert die Antwort des gewählten Knopfes, Enter im Eingabefeld meldet Eingabe.
[Collection("Oberflaeche")]
public class BausteineTests
{
    private const int WmMouseWheel = 0x020A;

    // Eine rollbare Fläche, die sich merkt, was ankam.
    private sealed class Rolle : Control, IRollbar
    {
        public int Summe;
        public int Aufrufe;
        public void Rad(int delta) { Summe += delta; Aufrufe++; }
    }

    private static Message Rad(Control ziel, int delta)
    {
        // The wheel distance sits in the high word of wParam.
        return Message.Create(ziel.Handle, WmMouseWheel, (IntPtr)(delta << 16), IntPtr.Zero);
    }

    private static void Warte()
    {
        for (int i = 0; i < 20; i++) Application.DoEvents();
    }

    [Fact]
    public void RadGehtAnDieRollflaecheUnterDemZeiger()
    {
        using (Form f = new Form())
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(50, 50);
            f.ClientSize = new Size(400, 300);
            Rolle links = new Rolle { Bounds = new Rectangle(0, 0, 200, 300) };
            Rolle rechts = new Rolle { Bounds = new Rectangle(200, 0, 200, 300) };
            // A plain control inside the right area: the wheel must climb from it to its parent.
            Panel innen = new Panel { Bounds = new Rectangle(20, 20, 100, 100) };
            rechts.Controls.Add(innen);
            Button fokus = new Button { Bounds = new Rectangle(10, 10, 80, 30) };
            links.Controls.Add(fokus);
            f.Controls.Add(links);
            f.Controls.Add(rechts);
            f.Show();
            Warte();
            // The focus sits in the left area, the pointer over the inner control of the right one.
            fokus.Focus();
            Cursor.Position = innen.PointToScreen(new Point(50, 50));
            Warte();

            RadFilter filter = new RadFilter(f);
            Message m = Rad(fokus, -240);
            bool genommen = filter.PreFilterMessage(ref m);

            Assert.True(genommen);
            Assert.Equal(-240, rechts.Summe);
            Assert.Equal(1, rechts.Aufrufe);
            Assert.Equal(0, links.Aufrufe);

            // Pointer over the left area: the same wheel goes there instead.
            Cursor.Position = links.PointToScreen(new Point(150, 200));
            Warte();
            m = Rad(fokus, 120);
            Assert.True(filter.PreFilterMessage(ref m));
            Assert.Equal(120, links.Summe);
            Assert.Equal(1, rechts.Aufrufe);
        }
    }

    [Fact]
    public void RadOhneRollflaecheBleibtUnberuehrt()
    {
        using (Form f = new Form())
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(50, 50);
            f.ClientSize = new Size(400, 300);
            Panel leer = new Panel { Bounds = new Rectangle(0, 0, 400, 300) };
            f.Controls.Add(leer);
            f.Show();
            Warte();
            Cursor.Position = leer.PointToScreen(new Point(100, 100));
            Warte();

            RadFilter filter = new RadFilter(f);
            Message m = Rad(leer, 120);
            // Nothing scrollable under the pointer: the message goes on as usual.
            Assert.False(filter.PreFilterMessage(ref m));
            // Other messages are never taken.
            Message klick = Message.Create(leer.Handle, 0x0201, IntPtr.Zero, IntPtr.Zero);
            Assert.False(filter.PreFilterMessage(ref klick));
        }
    }

    /// <summary>
    /// Runs the dialog with a timer that acts on it once it is open; aktion gets the dialog
    /// window.
    /// </summary>
    private static T MitDialog<T>(string titel, Action<Form> aktion, Func<Form, T> frage)
    {
        using (Form besitzer = new Form())
        {
            besitzer.ClientSize = new Size(500, 400);
            besitzer.Show();
            Warte();
            Timer uhr = new Timer { Interval = 50 };
            int takte = 0;
            uhr.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != besitzer && x.Text == titel && x.Visible);
                // Gives up after about 10 s instead of waiting for ever; the test then fails.
                if (dialog == null && ++takte < 200) return;
                uhr.Stop();
                if (dialog != null) aktion(dialog);
            };
            uhr.Start();
            try
            {
                return frage(besitzer);
            }
            finally
            {
                uhr.Stop();
                uhr.Dispose();
            }
        }
    }

    private static KnopfFlach Knopf(Form dialog, string text)
    {
        return dialog.Controls.OfType<KnopfFlach>().Single(k => k.Text == text);
    }

    [Fact]
    public void WaehleLiefertDenGeklicktenKnopf()
    {
        string[] knoepfe = { "Abbrechen", "Unverändert", "Geschwärzt" };
        int wahl = MitDialog("Paket?", d => Knopf(d, "Geschwärzt").PerformClick(),
            b => Dialog.Waehle(b, Stufe.Info, "Paket?", "Wie soll es sein?\r\n\r\nZweiter Absatz.", knoepfe, 2, 0, true));
        Assert.Equal(2, wahl);

        wahl = MitDialog("Paket?", d => Knopf(d, "Unverändert").PerformClick(),
            b => Dialog.Waehle(b, Stufe.Info, "Paket?", "Wie soll es sein?", knoepfe, 2, 0, true));
        Assert.Equal(1, wahl);
    }

    [Fact]
    public void WaehleGibtBeimSchliessenDenAbbruch()
    {
        string[] knoepfe = { "Senden", "Abbrechen", "Später" };
        // Closing the window, as with Alt+F4, answers with the cancel index, here 1.
        int wahl = MitDialog("Senden?", d => d.Close(),
            b => Dialog.Waehle(b, Stufe.Warnung, "Senden?", "Text", knoepfe, 0, 1, true));
        Assert.Equal(1, wahl);

        // Escape clicks the cancel button of the window.
        wahl = MitDialog("Senden?", d => ((IButtonControl)d.CancelButton).PerformClick(),
            b => Dialog.Waehle(b, Stufe.Warnung, "Senden?", "Text", knoepfe, 0, 1, true));
        Assert.Equal(1, wahl);
    }

    [Fact]
    public void ZeigeIstNurBeiJaWahr()
    {
        bool ja = MitDialog("Schließen?", d => Knopf(d, "Beenden").PerformClick(),
            b => Dialog.Zeige(b, Stufe.Info, "Schließen?", "Die Aufnahme läuft noch.", "Beenden", "Weiter", true));
        Assert.True(ja);

        bool nein = MitDialog("Schließen?", d => Knopf(d, "Weiter").PerformClick(),
            b => Dialog.Zeige(b, Stufe.Info, "Schließen?", "Die Aufnahme läuft noch.", "Beenden", "Weiter", true));
        Assert.False(nein);

        bool zu = MitDialog("Schließen?", d => d.Close(),
            b => Dialog.Zeige(b, Stufe.Info, "Schließen?", "Die Aufnahme läuft noch.", "Beenden", "Weiter", true));
        Assert.False(zu);
    }

    // Lets a key arrive at the inner text box as the message loop would hand it over.
    private static void Taste(EingabeFeld feld, Keys taste)
    {
        TextBox box = feld.Controls.OfType<TextBox>().Single();
        MethodInfo runter = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
        runter.Invoke(box, new object[] { new KeyEventArgs(taste) });
    }

    [Fact]
    public void EnterImEingabefeldMeldetEingabe()
    {
        using (EingabeFeld feld = new EingabeFeld())
        {
            int eingaben = 0;
            feld.Eingabe += delegate { eingaben++; };
            feld.Text = "Vorgewende";

            Taste(feld, Keys.A);
            Assert.Equal(0, eingaben);
            Taste(feld, Keys.Return);
            Assert.Equal(1, eingaben);
            // Enter only reports; the text stays for the handler to read.
            Assert.Equal("Vorgewende", feld.Text);

            // A locked field takes no Enter.
            feld.Gesperrt = true;
            Taste(feld, Keys.Return);
            Assert.Equal(1, eingaben);
            feld.Gesperrt = false;
            Taste(feld, Keys.Return);
            Assert.Equal(2, eingaben);
        }
    }

    [Fact]
    public void HinweiszeileMeldetNurWirklicheAenderungen()
    {
        using (HinweisZeile zeile = new HinweisZeile(2))
        {
            int geaendert = 0;
            zeile.Geaendert += delegate { geaendert++; };

            zeile.Setze(Stufe.Warnung, "Keine Rahmen.\nZündung an?");
            // The same message on every tick changes nothing.
            zeile.Setze(Stufe.Warnung, "Keine Rahmen.\nZündung an?");
            Assert.Equal(1, geaendert);
            // A new level with the same text is a change.
            zeile.Setze(Stufe.Fehler, "Keine Rahmen.\nZündung an?");
            Assert.Equal(2, geaendert);

            // An empty text empties the line like Leere; emptying twice is no change.
            zeile.Setze(Stufe.Warnung, "");
            Assert.Equal("", zeile.Meldung);
            Assert.Equal(3, geaendert);
            zeile.Leere();
            Assert.Equal(3, geaendert);
            // The resting text is no message.
            zeile.SetzeRuhe("Nur Hören");
            Assert.Equal("", zeile.Meldung);
            Assert.Equal(3, geaendert);
        }
    }
}
