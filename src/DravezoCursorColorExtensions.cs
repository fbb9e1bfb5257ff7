/*
 * Converts each cursor color to an opaque System.Drawing color; any value other than Red, Yellow
 * or Green, including undefined ones, gets the last color.
 */
namespace IxvoLin
{
    public static class DravezoCursorColorExtensions
    {
        /// <summary>
        /// Alpha is 255 in every arm, so results are fully opaque.
        /// </summary>
        public static System.Drawing.Color ToDrawingColor(this DravezoCursorColor c) =>
            c switch
            {
                DravezoCursorColor.Red => System.Drawing.Color.FromArgb(255, 255, 82, 82),
                DravezoCursorColor.Yellow => System.Drawing.Color.FromArgb(255, 255, 199, 46),
                DravezoCursorColor.Green => System.Drawing.Color.FromArgb(255, 77, 209, 133),
                _ => System.Drawing.Color.FromArgb(255, 69, 143, 255),
            };
    }
}
