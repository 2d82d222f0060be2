// Временные объявления до issue 8 (Fx, EffectSpec, EffectTile): их владелец заменяет этот файл.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolleTor
{
    internal static class Fx
    {
        public static Px Rotate(Px p, int deg) { throw new NotImplementedException("issue 8"); }
        public static Px Crop(Px p, double x, double y, double w, double h) { throw new NotImplementedException("issue 8"); }
        public static Px Straighten(Px p, double deg) { throw new NotImplementedException("issue 8"); }
        public static void AutoColor(Px p) { throw new NotImplementedException("issue 8"); }
        public static void AutoContrast(Px p) { throw new NotImplementedException("issue 8"); }
        public static void Tune(Px p, double fill, double high, double shadow, double temp) { throw new NotImplementedException("issue 8"); }
        public static void Gains(Px p, double r, double g, double b) { throw new NotImplementedException("issue 8"); }
        public static (double, double, double) NeutralGains(Color c) { throw new NotImplementedException("issue 8"); }
        public static void RedEye(Px p, double x, double y, double w, double h) { throw new NotImplementedException("issue 8"); }
        public static Px Sharpen(Px p, double amount) { throw new NotImplementedException("issue 8"); }
        public static void Sepia(Px p) { throw new NotImplementedException("issue 8"); }
        public static void BlackWhite(Px p, int wr, int wg, int wb) { throw new NotImplementedException("issue 8"); }
        public static void Grain(Px p, double amount) { throw new NotImplementedException("issue 8"); }
        public static void Tint(Px p, int rgb, double amount) { throw new NotImplementedException("issue 8"); }
        public static void Saturation(Px p, double amount) { throw new NotImplementedException("issue 8"); }
        public static Px SoftFocus(Px p, double a, double b) { throw new NotImplementedException("issue 8"); }
        public static Px Glow(Px p, double a, double b) { throw new NotImplementedException("issue 8"); }
        public static void FocalBw(Px p, double x, double y, double r, double soft) { throw new NotImplementedException("issue 8"); }
        public static void GradTint(Px p, int rgb, double extent, double amount) { throw new NotImplementedException("issue 8"); }
        public static void Vignette(Px p, double amount, double size) { throw new NotImplementedException("issue 8"); }
    }

    internal sealed class EffectSpec
    {
        public static EffectSpec[] All { get { throw new NotImplementedException("issue 8"); } }
        public string Title;
        public bool HasParams, Focal;
        public (string, double, double, double)[] Params;
        public int DefColor;
        public EditOp Default() { throw new NotImplementedException("issue 8"); }
        public EditOp Build(double[] values, int color, PointF focal) { throw new NotImplementedException("issue 8"); }
    }

    internal sealed class EffectTile : Control
    {
        public EffectTile(EffectSpec spec) { throw new NotImplementedException("issue 8"); }
        public Bitmap Preview { get; set; }
    }
}
