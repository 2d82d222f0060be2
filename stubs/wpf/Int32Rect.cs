// Замена для System.Windows.Int32Rect из WPF (WindowsBase), которой нет в Mono.
// Только то, что зовёт src/ImageIO.cs: Int32Rect.Empty — «весь снимок» для CopyPixels.
namespace System.Windows
{
    public struct Int32Rect
    {
        public static Int32Rect Empty => default(Int32Rect);
    }
}
