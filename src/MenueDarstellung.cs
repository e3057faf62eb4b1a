/*
 * Gives right-click context menus a dark look. Menue.Neu builds a ContextMenuStrip that uses
 * MenueDarsteller, which paints the background, border, hover highlight, separators and text in
 * Farben colours. MenueFarben supplies the colour-table values that the base renderer still reads
 * itself. Menue.Eintrag creates padded items with their click handler attached.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

#pragma warning disable 1591

// Dunkle Kontextmenüs für die rechte Maustaste.
public sealed class MenueDarsteller : ToolStripProfessionalRenderer {
	public MenueDarsteller() : base(new MenueFarben()) {
		// Square corners, so they match the plain rectangle that OnRenderToolStripBorder draws.
		this.RoundedEdges = false;
	}

	protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
		using (SolidBrush pinsel = new SolidBrush(Farben.Dunkler)) {
			e.Graphics.FillRectangle(pinsel, e.AffectedBounds);
		}
	}

	protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
		using (Pen stift = new Pen(Farben.RahmenGeist)) {
			// A 1-pixel DrawRectangle covers width+1 pixels, so subtracting 1 keeps the right and
			// bottom edges visible.
			e.Graphics.DrawRectangle(stift, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
		}
	}

	protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
		// Inset by Skala.Px(4) on each side and 2 px vertically. For a 200-wide item where Px(4)
		// is 4, the highlight is x=4, width 192.
		Rectangle flaeche = new Rectangle(Skala.Px(4), 2, e.Item.Width - Skala.Px(8), e.Item.Height - 4);
		// Unselected or disabled items get no fill, so the strip background shows through.
		if (!e.Item.Selected || !e.Item.Enabled) { return; }
		using (SolidBrush pinsel = new SolidBrush(Farben.Ueber(Color.White, 0.08, Farben.Dunkler))) {
			e.Graphics.FillRectangle(pinsel, flaeche);
		}
	}

	protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
		Zeichnen.Linie(e.Graphics, Skala.Px(8), e.Item.Height / 2, e.Item.Width - Skala.Px(8), e.Item.Height / 2);
	}

	protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
		// Set before base draws the text, so disabled items appear in GesperrtText.
		e.TextColor = e.Item.Enabled ? Farben.Text : Farben.GesperrtText;
		base.OnRenderItemText(e);
	}
}

public sealed class MenueFarben : ProfessionalColorTable {
	public MenueFarben() {}
	public override Color ToolStripDropDownBackground { get { return Farben.Dunkler; } }
	public override Color ImageMarginGradientBegin { get { return Farben.Dunkler; } }
	public override Color ImageMarginGradientMiddle { get { return Farben.Dunkler; } }
	public override Color ImageMarginGradientEnd { get { return Farben.Dunkler; } }
	public override Color MenuBorder { get { return Farben.RahmenGeist; } }
}

public static class Menue {
	public static ContextMenuStrip Neu() {
		ContextMenuStrip menue = new ContextMenuStrip();
		menue.Renderer = new MenueDarsteller();
		menue.BackColor = Farben.Dunkler;
		menue.ForeColor = Farben.Text;
		menue.Font = Farben.Normal(10f);
		// Leaves out the icon column on the left.
		menue.ShowImageMargin = false;
		menue.Cursor = Cursors.Hand;
		return menue;
	}

	public static ToolStripMenuItem Eintrag(string text, EventHandler klick) {
		ToolStripMenuItem eintrag = new ToolStripMenuItem(text);
		eintrag.Padding = new Padding(Skala.Px(8), Skala.Px(6), Skala.Px(8), Skala.Px(6));
		eintrag.Click += klick;
		return eintrag;
	}
}
