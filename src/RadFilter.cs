using System.Drawing;
using System.Windows.Forms;

// Schickt das Mausrad an die rollbare Fläche unter dem Mauszeiger statt an das Element mit dem
// Fokus: vom Element unter dem Zeiger aus wird nach oben das erste IRollbar gesucht.
public sealed class RadFilter : IMessageFilter
{
    private const int WmMouseWheel = 0x020A;

    private readonly Form fenster;

    public RadFilter(Form fenster)
    {
        this.fenster = fenster;
    }

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WmMouseWheel) return false;
        if (fenster.IsDisposed || !fenster.Visible) return false;
        // While another window of the program is active (a dialog in front), its wheel stays its
        // own.
        Form aktiv = Form.ActiveForm;
        if (aktiv != null && aktiv != fenster) return false;
        Point ort = fenster.PointToClient(Cursor.Position);
        if (!fenster.ClientRectangle.Contains(ort)) return false;
        // The high word of wParam holds the signed wheel distance, 120 per notch.
        int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
        for (Control c = Unter(fenster, ort); c != null; c = c.Parent)
        {
            IRollbar rollbar = c as IRollbar;
            if (rollbar != null)
            {
                rollbar.Rad(delta);
                return true;
            }
        }
        return false;
    }

    /// <summary>The innermost visible control at ort (client coordinates of wurzel).</summary>
    private static Control Unter(Control wurzel, Point ort)
    {
        Control c = wurzel;
        while (true)
        {
            Control kind = c.GetChildAtPoint(ort, GetChildAtPointSkip.Invisible);
            if (kind == null) return c;
            ort = kind.PointToClient(c.PointToScreen(ort));
            c = kind;
        }
    }
}
