// Замена для System.Windows.Media.PixelFormat/PixelFormats из WPF (PresentationCore), которых нет в Mono.
// Только то, что зовёт src/ImageIO.cs: формат Bgra32 (байты B, G, R, A — как GDI+ Format32bppArgb в памяти).
namespace System.Windows.Media
{
    public struct PixelFormat
    {
        internal readonly string Name;
        internal PixelFormat(string name) { Name = name; }
    }

    public static class PixelFormats
    {
        public static PixelFormat Bgra32 => new PixelFormat("Bgra32");
    }
}
