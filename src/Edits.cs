/*
 * Stores photo edits as an ordered list of named steps with numeric parameters, turns that list to
 * and from a text form such as "rot:90;sat:0.2", and replays it on pixels. Parse and Serialize
 * round-trip the text. Titles gives each kind its display name and is also the list of kinds Parse
 * accepts. Apply copies the source once and then passes it through ApplyOne step by step; each
 * step either changes the pixels in place or returns a new Px that takes their place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace SolleTor
{
    /// <summary>
    /// One step of a non-destructive edit.
    /// Photos are stored as the original file plus a list of steps, so they can be
    /// undone, changed and combined between themselves without losing quality.
    /// </summary>
    internal sealed class EditOp
    {
        public string Kind;
        /// <summary>
        /// Positional parameters; what each one means depends on Kind and is fixed by the argument
        /// order in ApplyOne.
        /// </summary>
        public double[] P;

        public EditOp(string kind, params double[] p)
        {
            Kind = kind;
            // A null array becomes empty, so the indexer and ToString never meet null.
            P = p ?? new double[0];
        }

        /// <summary>
        /// Reads a parameter and gives 0 for any index past the end, so a step stored with fewer
        /// numbers still runs, with zeros for the rest.
        /// </summary>
        public double this[int i]
        {
            get { return i < P.Length ? P[i] : 0; }
        }

        public EditOp Copy()
        {
            // Clones the array so that changing the copy's parameters does not reach the original
            // step.
            return new EditOp(Kind, (double[])P.Clone());
        }

        public override string ToString()
        {
            // Numbers keep at most four decimals in invariant culture, so 0.123456 is written as
            // 0.1235. A step without parameters is just its kind, e.g. "sepia".
            return P.Length == 0
                ? Kind
                : Kind + ":" + string.Join(",", P.Select(v => v.ToString("0.####", CultureInfo.InvariantCulture)));
        }
    }

    internal static class Edits
    {
        public static List<EditOp> Parse(string s)
        {
            List<EditOp> ops = new List<EditOp>();
            if (string.IsNullOrWhiteSpace(s)) return ops;
            foreach (string part in s.Split(';'))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                // Only the first colon splits the kind from the parameters.
                int c = t.IndexOf(':');
                string kind = c < 0 ? t : t.Substring(0, c);
                // Kinds missing from Titles are dropped without notice, so an unknown step in
                // stored text disappears on the next Serialize.
                if (!Titles.ContainsKey(kind)) continue;
                List<double> nums = new List<double>();
                if (c >= 0)
                    foreach (string n in t.Substring(c + 1).Split(','))
                    {
                        double d;
                        // A value that fails to parse is skipped rather than stored as zero, so
                        // the values after it move down one position: "tune:1,x,3" yields P = {1,
                        // 3}.
                        if (double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                            nums.Add(d);
                    }

                ops.Add(new EditOp(kind, nums.ToArray()));
            }

            return ops;
        }

        public static string Serialize(IEnumerable<EditOp> ops)
        {
            // Inverse of Parse: "rot:90;sepia" comes back from Parse as the same two steps.
            return string.Join(";", ops.Select(o => o.ToString()));
        }

        public static string Title(EditOp op)
        {
            string title;
            // Falls back to the raw kind for steps not in the table.
            return Titles.TryGetValue(op.Kind, out title) ? title : op.Kind;
        }

        public static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            {"rot", "Поворот"},
            {"crop", "Обрезка"},
            {"straight", "Выравнивание"},
            {"lucky", "Мне повезёт"},
            {"autocontrast", "Автоконтраст"},
            {"autocolor", "Автоцвет"},
            {"tune", "Свет и цвет"},
            {"wb", "Нейтральный цвет"},
            {"redeye", "Красные глаза"},
            {"sharpen", "Резкость"},
            {"sepia", "Сепия"},
            {"bw", "Чёрно-белое"},
            {"warm", "Потеплее"},
            {"grain", "Зернистость"},
            {"tint", "Оттенок"},
            {"sat", "Насыщенность"},
            {"soft", "Мягкий фокус"},
            {"glow", "Свечение"},
            {"bwfilter", "Ч/Б с фильтром"},
            {"focalbw", "Ч/Б с фокусом"},
            {"gradtint", "Градиентный оттенок"},
            {"vignette", "Виньетка"}
        };

        public static Bitmap Apply(Bitmap src, IList<EditOp> ops)
        {
            // With no steps the result is still a separate clone, so the caller always owns and
            // disposes what it gets.
            if (ops == null || ops.Count == 0) return (Bitmap)src.Clone();
            return Apply(Px.From(src), ops).ToBitmap();
        }

        /// <summary>
        /// Runs the edit sequence on pixel data without a round trip through GDI+.
        /// The resulting Px is new and does not point to the source.
        /// </summary>
        public static Px Apply(Px src, IList<EditOp> ops)
        {
            // The source is cloned once, just before the first step, because several steps modify
            // p in place. Later steps work on that owned copy or on the new Px a step returns.
            Px p = src;
            bool own = false;
            foreach (EditOp op in ops)
            {
                if (!own)
                {
                    p = p.Clone();
                    own = true;
                }

                p = ApplyOne(p, op);
            }

            // own is false only when ops is empty; a clone is returned then too, so the result
            // never shares memory with src.
            return own ? p : src.Clone();
        }

        private static Px ApplyOne(Px p, EditOp op)
        {
            // Cases that return the Fx call's value take a new Px from it; the others change p in
            // place and return it.
            switch (op.Kind)
            {
                case "rot":
                    return Fx.Rotate(p, (int)op[0]);
                case "crop":
                    return Fx.Crop(p, op[0], op[1], op[2], op[3]);
                case "straight":
                    return Fx.Straighten(p, op[0]);
                case "lucky":
                    Fx.AutoColor(p);
                    Fx.AutoContrast(p);
                    return p;
                case "autocontrast":
                    Fx.AutoContrast(p);
                    return p;
                case "autocolor":
                    Fx.AutoColor(p);
                    return p;
                case "tune":
                    Fx.Tune(p, op[0], op[1], op[2], op[3]);
                    return p;
                case "wb":
                    Fx.Gains(p, op[0], op[1], op[2]);
                    return p;
                case "redeye":
                    Fx.RedEye(p, op[0], op[1], op[2], op[3]);
                    return p;
                case "sharpen":
                    return Fx.Sharpen(p, op[0]);
                case "sepia":
                    Fx.Sepia(p);
                    return p;
                case "bw":
                    // Fixed weights for plain black and white; bwfilter passes its own weights
                    // instead.
                    Fx.BlackWhite(p, 299, 587, 114);
                    return p;
                case "warm":
                    // The step's parameters are ignored; warm always applies the same fixed Tune
                    // and Saturation amounts.
                    Fx.Tune(p, 0, 0, 0, 0.35);
                    Fx.Saturation(p, 0.12);
                    return p;
                case "grain":
                    Fx.Grain(p, op[0]);
                    return p;
                case "tint":
                    Fx.Tint(p, (int)op[0], op[1]);
                    return p;
                case "sat":
                    Fx.Saturation(p, op[0]);
                    return p;
                case "soft":
                    return Fx.SoftFocus(p, op[0], op[1]);
                case "glow":
                    return Fx.Glow(p, op[0], op[1]);
                case "bwfilter":
                {
                    // One parameter packs three 8-bit weights in bits 16-23, 8-15 and 0-7. For w =
                    // 2*65536 + 3*256 + 4 the weights are 2, 3 and 4; a zero byte becomes 1.
                    int w = (int)op[0];
                    Fx.BlackWhite(p, Math.Max(1, w >> 16 & 255), Math.Max(1, w >> 8 & 255), Math.Max(1, w & 255));
                    return p;
                }
                case "focalbw":
                    Fx.FocalBw(p, op[0], op[1], op[2], op[3]);
                    return p;
                case "gradtint":
                    Fx.GradTint(p, (int)op[0], op[1], op[2]);
                    return p;
                case "vignette":
                    Fx.Vignette(p, op[0], op[1]);
                    return p;
            }

            // Unknown kinds leave the pixels unchanged.
            return p;
        }
    }
}
