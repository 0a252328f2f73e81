/*
 * Pairs a mileage with a bitmap.
 */
using System.Drawing;

namespace Talrodex.Models
{
    public struct PerspectiveFrame
    {
        public double mileage;
        /// <summary>
        /// Struct copies share one Bitmap object.
        /// </summary>
        public System.Drawing.Bitmap bmp;
    }
}
