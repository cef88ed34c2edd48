/*
 * Derives a light and a dark shade from one base color and writes CSS rules that use all three
 * colors. The constructor converts the base color to hue, saturation and value with rgb2hsv,
 * adjusts saturation and value while keeping the hue, and converts back with hsv2rgb. getStyles
 * then formats the three colors as HTML color strings into one style element for table and select
 * classes numbered 1 to 3.
 */
using System;
using System.Linq;
using System.Web;
using System.Drawing;

namespace OblaRel.WebParts
{
    public enum tableStyles
    {
        Style1 = 0,
        Style2 = 1,
        Style3 = 2,
        Plain = 3
    }

    internal class AMStyle
    {
        private Color lightColor;
        private Color darkColor;
        private Color mainColor;
        /// <summary>
        /// Reset to empty by the constructor and by hsv2rgb.
        /// </summary>
        private string _message;

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        /// <summary>
        /// For the light shade, saturation is halved and value moves three quarters of the way to
        /// 1. For the dark shade, saturation moves halfway to 1 and value is halved. For RGB(200,
        /// 100, 50), h = 20, s = 0.75 and v ≈ 0.784, so the light shade uses s = 0.375 and v ≈
        /// 0.946, which comes out as RGB(241, 181, 151).
        /// </summary>
        public AMStyle(Color c)
        {
            this._message = "";

            this.mainColor = c;
            double h;
            double s;
            double v;
            this.rgb2hsv(c.R, c.G, c.B, out h, out s, out v);
            int nr = 0, ng = 0, nb = 0;
            // light first
            double difV = 1.0d - v;
            double difS = 1.0d - s;
            double ns = s * 0.5;
            double nv = v + 0.75 * difV;
            hsv2rgb(h, ns, nv, out nr, out ng, out nb);
            this.lightColor = Color.FromArgb(nr, ng, nb);

            // dark second
            ns = s + difS * 0.5;
            // Halving the value darkens the color; the example above gives s = 0.875 and v ≈ 0.392
            // for the dark shade.
            nv = v * 0.5;
            hsv2rgb(h, ns, nv, out nr, out ng, out nb);
            this.darkColor = Color.FromArgb(nr, ng, nb);

        }

        /// <summary>
        /// Returns a complete style element as one string. Doubled braces in the format strings
        /// produce literal braces, and the first argument completes the selector, so "1 th" yields
        /// a rule for table.amstyle1 th. Tables and headers take the main color as background and
        /// the dark color for borders; cells, lists and options take the light color.
        /// </summary>
        public string getStyles()
        {
            string maincolor = System.Drawing.ColorTranslator.ToHtml(this.mainColor);
            string darkcolor = System.Drawing.ColorTranslator.ToHtml(this.darkColor);
            string lightcolor = System.Drawing.ColorTranslator.ToHtml(this.lightColor);

            string _formatA = "table.amstyle{0} {{ background-color:{1};border-color:{2};border-width:{3};border-style:solid; border-collapse:{4}; }}";
            // Styles select.amlbstyle1 to 3 and their options. The lists get no bottom border
            // line, while options get a solid bottom line that is thick for levels 2 and 3; only
            // level 2 options use the main color for it.
            string _formatB = "select.amlbstyle{0} {{ background-color:{1}; border-bottom-style:{2}; border-bottom-color:{3}; border-bottom-width:{4}; border-collapse:{5}; }}";

            //// stand alone table - Level 1
            string _s = "<style type=\"text/css\"> " +
                        string.Format(_formatA, new object[] { "1", maincolor, darkcolor, "1px", "collapse" }) +
                //// table with header and data cells - Level 2
                        string.Format(_formatA, new object[] { "2", maincolor, darkcolor, "1px", "collapse" }) +
                //// inner table for select listing
                        string.Format(_formatA, new object[] { "3", maincolor, darkcolor, "0px", "collapse" }) +
                //// secondary table headers
                        string.Format(_formatA, new object[] { "1 th", maincolor, darkcolor, "0px 0px 1px 0px", "collapse" }) +
                //// lesser table headers
                        string.Format(_formatA, new object[] { "2 th", maincolor, darkcolor, "1px", "collapse" }) +
                //// inner table headers
                        string.Format(_formatA, new object[] { "3 th", maincolor, darkcolor, "0px 0px 1px 0px", "separate" }) +
                //// secondary table column cells
                        string.Format(_formatA, new object[] { "1 td", lightcolor, darkcolor, "0px", "collapse" }) +
                //// lesser table column cells
                        string.Format(_formatA, new object[] { "2 td", lightcolor, darkcolor, "0px", "collapse" }) +
                //// inner table column cells
                        string.Format(_formatA, new object[] { "3 td", lightcolor, darkcolor, "0px", "collapse" }) +
                //// secondary select listing
                        string.Format(_formatB, new object[] { "1", lightcolor, "none", darkcolor, "thin", "separate" }) +
                //// lesser select listing
                        string.Format(_formatB, new object[] { "2", lightcolor, "none", darkcolor, "thin", "separate" }) +
                //// inner select listing
                        string.Format(_formatB, new object[] { "3", lightcolor, "none", darkcolor, "thin", "separate" }) +
                //// secondary select options
                        string.Format(_formatB, new object[] { "1 option", lightcolor, "solid", darkcolor, "thin", "separate" }) +
                //// lesser select options
                        string.Format(_formatB, new object[] { "2 option", lightcolor, "solid", maincolor, "thick", "separate" }) +
                //// inner select options
                        string.Format(_formatB, new object[] { "3 option", lightcolor, "solid", darkcolor, "thick", "separate" }) +
                        "</style>";



            return _s;
        }

        /// <summary>
        /// Scales each channel to 0..1. Value is the largest channel, saturation is the spread
        /// divided by the largest channel, and hue depends on which channel is largest; red is
        /// tested first, then green. For RGB(0, 0, 255) blue is largest, so h = 4 × 60 = 240.
        /// </summary>
        private void rgb2hsv(int ri, int gi, int bi, out double h, out double s, out double v)
        {
            double r1 = ri / 255.0d;
            double g1 = gi / 255.0d;
            double b1 = bi / 255.0d;

            double min, max, delta;

            min = Math.Min(Math.Min(r1, g1), b1);
            max = Math.Max(Math.Max(r1, g1), b1);

            v = max; // v

            delta = max - min;

            if (max == 0.0d || delta == 0.0d)
            {
                // grey or black: s = 0, h is undefined
                s = 0.0d;
                h = 0.0d;
            }
            else
            {
                s = delta / max; // s
                if (r1 == max)
                {
                    h = (g1 - b1) / delta; // between yellow & magenta
                }
                else if (g1 == max)
                {
                    h = 2d + (b1 - r1) / delta; // between cyan & yellow
                }
                else
                {
                    h = 4d + (r1 - g1) / delta; // between magenta & cyan
                }
            }

            // Before scaling, red-largest hues fall in -1..1, green in 1..3 and blue in 3..5.
            // Adding 360 to the negative results leaves every h in [0, 360).
            h *= 60;

            if (h < 0d)
                h += 360;
        }
        /// <summary>
        /// Returns black when value is very small and grey (v × 255 on all three channels) when
        /// saturation is very small; in both cases it returns before any hue work. Otherwise hue
        /// divided by 60 selects one of six sectors, f is the position inside that sector, and p, q
        /// and t are the three mixed channel levels.
        /// </summary>
        private void hsv2rgb(double h, double s, double v, out int R, out int G, out int B)
        {
            if (v < 0.00392156862745098)
            {
                R = 0;
                G = 0;
                B = 0;
                return;
            }

            if (s < 0.00392156862745098)
            {
                R = Convert.ToInt32(v * 255);
                G = Convert.ToInt32(v * 255);
                B = Convert.ToInt32(v * 255);
                return;
            }

            double hin = h / 60.0d;

            this._message = "";

            // h = 20 gives i = 0 and f ≈ 0.333. Cases 6 and -1 reuse the formulas of sectors 0 and
            // 5 for hues at 360 or just below 0, and any other sector throws.
            int i = Convert.ToInt32(Math.Floor(hin));
            double f = hin - i;

            double p = v * (1.0d - s);
            double q = v * (1.0d - (s * f));
            double t = v * (1.0d - (s * (1.0d - f)));

            switch (i)
            {
                case 0:
                    // Levels are scaled to 0..255 with Convert.ToInt32, which rounds to the
                    // nearest integer and sends exact halves to the even one.
                    R = Convert.ToInt32(255.0d * v);
                    G = Convert.ToInt32(255.0d * t);
                    B = Convert.ToInt32(255.0d * p);
                    break;
                case 1:
                    R = Convert.ToInt32(255.0d * q);
                    G = Convert.ToInt32(255.0d * v);
                    B = Convert.ToInt32(255.0d * p);
                    break;
                case 2:
                    R = Convert.ToInt32(255.0d * p);
                    G = Convert.ToInt32(255.0d * v);
                    B = Convert.ToInt32(255.0d * t);
                    break;
                case 3:
                    R = Convert.ToInt32(255.0d * p);
                    G = Convert.ToInt32(255.0d * q);
                    B = Convert.ToInt32(255.0d * v);
                    break;
                case 4:
                    R = Convert.ToInt32(255.0d * t);
                    G = Convert.ToInt32(255.0d * p);
                    B = Convert.ToInt32(255.0d * v);
                    break;
                case 5:
                    R = Convert.ToInt32(255.0d * v);
                    G = Convert.ToInt32(255.0d * p);
                    B = Convert.ToInt32(255.0d * q);
                    break;
                case 6:
                    R = Convert.ToInt32(255.0d * v);
                    G = Convert.ToInt32(255.0d * t);
                    B = Convert.ToInt32(255.0d * p);
                    break;
                case -1:
                    R = Convert.ToInt32(255.0d * v);
                    G = Convert.ToInt32(255.0d * p);
                    B = Convert.ToInt32(255.0d * q);
                    break;
                default:
                    throw new Exception("Error in converting HSV to RGB");
            }
        }
    }
}
