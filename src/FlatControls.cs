using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SolleTor
{
    internal sealed class FlatButton : Control
    {
        public FlatButton(string glyph, string caption, string tip = null) { throw new NotImplementedException("issue 6"); }
        public bool Accent, Checked, MirrorGlyph, LeftAlign;
        public string Glyph, Tip, Caption;
        public Color? GlyphColor;
        public int FixedWidth;
        public void AutoSizeNow() { throw new NotImplementedException("issue 6"); }
    }

    internal sealed class FlatSlider : Control
    {
        public double Minimum, Maximum, Value;
        public event Action ValueChanged, DragStarted;
    }

    internal sealed class NavItem
    {
        public string Text, Count, Glyph;
        public object Tag;
        public bool Header;
    }

    internal sealed class NavList : Control
    {
        public NavItem Selected { get { throw new NotImplementedException("issue 6"); } }
        public event Action<NavItem> SelectedChanged;
        public event Action<NavItem, Point> MenuRequested;
        public void SetItems(List<NavItem> items, Func<NavItem, bool> isSelected) { throw new NotImplementedException("issue 6"); }
        public void Select(NavItem item, bool raise) { throw new NotImplementedException("issue 6"); }
    }
}
