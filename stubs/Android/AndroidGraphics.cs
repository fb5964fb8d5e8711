// Stand-in for Android.Graphics of Mono.Android: what GradientColorStackRenderer draws with; the canvas
// records the last paint so a draw can be checked.
namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public class Shader : Java.Lang.Object
    {
        public sealed class TileMode : Java.Lang.Object
        {
            TileMode() { }

            public static TileMode Clamp { get; } = new TileMode();
            public static TileMode Mirror { get; } = new TileMode();
            public static TileMode Repeat { get; } = new TileMode();
        }
    }

    public class LinearGradient : Shader
    {
        /// <summary>
        /// In this stub the coordinates and the tile mode are ignored and only the two colours are
        /// kept, whereas Android builds the shader from all of them.
        /// </summary>
        public LinearGradient(float x0, float y0, float x1, float y1, Color color0, Color color1, TileMode tile)
        {
            Color0 = color0;
            Color1 = color1;
        }

        public Color Color0 { get; }
        public Color Color1 { get; }
    }

    public class Paint : Java.Lang.Object
    {
        public bool Dither { get; set; }
        public Shader Shader { get; private set; }

        public Shader SetShader(Shader shader) { Shader = shader; return shader; }
    }

    public class Canvas : Java.Lang.Object
    {
        public Paint LastPaint { get; private set; }

        public void DrawPaint(Paint paint) { LastPaint = paint; }
    }
}
