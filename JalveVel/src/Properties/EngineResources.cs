// Stand-in for the engine's image resources: each icon is a blank 16x16 placeholder image.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace JalveVel.Properties
{
    /// <summary>
    /// Serves the engine's icons by name. Every property builds a new 16x16 bitmap in the default
    /// 32-bit ARGB format with all pixels zero, and the caller owns the object it receives.
    /// </summary>
    internal static class EngineResources
    {
        /// <summary>
        /// A new Bitmap is created on every read, so two reads return two separate objects that
        /// must each be disposed.
        /// </summary>
        private static Bitmap Blank => new Bitmap(16, 16);

        internal static Bitmap CandlePatternSelectorConfig16x16 => Blank;
        internal static Bitmap document_text_user_16x16 => Blank;
        internal static Bitmap scripteditorscripticon16x16 => Blank;
        internal static Bitmap EventSelector16x16 => Blank;
        internal static Bitmap OptionsDataIcon_16x16 => Blank;
        internal static Bitmap EarningsDataIcon_16x16 => Blank;
        internal static Bitmap secure_user_16x16 => Blank;
        internal static Bitmap OBUG_16x16 => Blank;
        internal static Bitmap JalvoRaIcon_16x16px => Blank;
        internal static Bitmap ETFTB_RSI2575_16x16 => Blank;
        internal static Bitmap ETFTB_3DAYHILO_16x16 => Blank;
        internal static Bitmap ETFTB_R3_16x16 => Blank;
        internal static Bitmap ETFTB_PCTB_16x16 => Blank;
        internal static Bitmap ETFTB_MDUMDD_16x16 => Blank;
        internal static Bitmap ETFTB_RSI1069094_16x16 => Blank;
        internal static Bitmap ETFTB_TPS_16x16 => Blank;

        /// <summary>The one icon kept as PNG bytes.</summary>
        internal static byte[] bmr_icon_16x16
        {
            get
            {
                // The bitmap is disposed once it has been encoded; each read returns a new PNG
                // byte array.
                using (var bitmap = Blank)
                using (var ms = new MemoryStream())
                {
                    bitmap.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
    }
}
