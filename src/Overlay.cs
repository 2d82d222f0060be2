using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SolleTor
{
    internal sealed class Overlay : Form
    {
        public Overlay(IAppHost app, Bitmap shot, Rectangle screen, List<Rectangle> windows, List<MonitorInfo> monitors) { throw new NotImplementedException("issue 4"); }
        public void ForceForeground() { throw new NotImplementedException("issue 4"); }
    }
}
