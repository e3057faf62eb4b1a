using System.Windows.Forms;

// Merkt, ob gerade mit der Tastatur bedient wird: Tab, Pfeiltasten und Strg+1 bis Strg+9
// schalten das ein, ein Mausklick schaltet es aus. Bei jedem Wechsel wird das Fenster neu
// gezeichnet.
public sealed class Bedienart : IMessageFilter
{
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WmMButtonDown = 0x0207;

    /// <summary>
    /// Static: shared by all instances and windows.
    /// </summary>
    private static bool tastatur = false;

    private readonly Control wurzel;

    public Bedienart(Control wurzel)
    {
        this.wurzel = wurzel;
    }

    // true, solange zuletzt mit der Tastatur bedient wurde.
    public static bool Tastatur { get { return tastatur; } }

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg == WmKeyDown || m.Msg == WmSysKeyDown)
        {
            // Other keys keep the current mode; they don't switch keyboard mode off.
            Merke(IstWandertaste((Keys)(m.WParam.ToInt64() & 0xFFFF)) || tastatur);
        }
        else if (m.Msg == WmLButtonDown || m.Msg == WmRButtonDown || m.Msg == WmMButtonDown)
        {
            Merke(false);
        }
        // Only watches: every message is passed on.
        return false;
    }

    private static bool IstWandertaste(Keys taste)
    {
        if (taste == Keys.Tab || taste == Keys.Left || taste == Keys.Right
            || taste == Keys.Up || taste == Keys.Down) return true;
        return (Control.ModifierKeys & Keys.Control) != 0 && taste >= Keys.D1 && taste <= Keys.D9;
    }

    private void Merke(bool neu)
    {
        if (neu == tastatur) return;
        tastatur = neu;
        // Redraws child controls too so focus marks appear or go away.
        if (!wurzel.IsDisposed) wurzel.Invalidate(true);
    }
}
