/*
 * Builds 5×5 colour matrices in the row-vector form used by GDI+ ColorMatrix, combines them, and
 * draws a bitmap through an ImageAttributes to make a new bitmap. Callers build a matrix here,
 * optionally combine matrices with Multiply, wrap the result in an ImageAttributes, then call
 * ProcessBitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace QuavaFen
{
    /// <summary>
    /// Each output channel gets the same weighted sum of red, green and blue. The weights add up to
    /// 1, so white stays white and alpha is unchanged.
    /// </summary>
    public class Filter
    {
        // 0.299, 0.587, 0.114
        public static readonly float[][] GrayscaleMatrix = {
            new float[] {0.299f, 0.299f, 0.299f, 0, 0},
            new float[] {0.587f, 0.587f, 0.587f, 0, 0},
            new float[] {0.114f, 0.114f, 0.114f, 0, 0},
            new float[] {0, 0, 0, 1, 0},
            new float[] {0, 0, 0, 0, 1}
        };

        /// <summary>
        /// The bottom row adds 1 after each colour is negated, so each channel becomes 1 − value.
        /// For example, red 0.2 becomes 0.8, and alpha is kept.
        /// </summary>
        public static readonly float[][] InvertMatrix =
        {
            new float[] {-1, 0, 0, 0, 0},
            new float[] {0, -1, 0, 0, 0},
            new float[] {0, 0, -1, 0, 0},
            new float[] {0, 0, 0, 1, 0},
            new float[] {1, 1, 1, 0, 1}
        };

        /// <summary>
        /// The offset b keeps mid-grey fixed when contrast changes. With contrast 2 and brightness
        /// 0, b = −0.5, so 0.5 maps to 2·0.5 − 0.5 = 0.5, while 0.75 maps to 1.0.
        /// </summary>
        public static float[][] ContrastBrightnessMatrix(float contrast, float brightness)
        {
            float c = contrast;
            float b = 0.5f * (1 - contrast) + brightness;
            return new float[][]
            {
                new float[] {c, 0, 0, 0, 0},                    // 赤コントラスト
                new float[] {0, c, 0, 0, 0},                    // 緑コントラスト
                new float[] {0, 0, c, 0, 0},                    // 青コントラスト
                new float[] {0, 0, 0, 1, 0},                    // アルファコントラスト
                new float[] {b, b, b, 0, 1}                     // 加算明るさ
            };
        }

        // http://msdn.microsoft.com/ja-jp/library/ykzwx372.aspx#ContrastBrightness
        public static float[][] Multiply(float[][] m1, float[][] m2)
        {
            // Both inputs must be at least 5×5. The result is m2 × m1 in ordinary row-by-column
            // order, so for row-vector colours it applies m2 first and then m1.
            const int Size = 5;
            var m3 = new float[Size][];
            for (int i = 0; i < Size; i++)
                m3[i] = new float[Size];

            // This buffer holds column i of m1 and is refilled on each outer pass, so no matrix is
            // transposed in full.
            var column = new float[Size];

            for (int i = 0; i < Size; i++)
            {
                for (int j = 0; j < Size; j++)
                    column[j] = m1[j][i];

                for (int j = 0; j < Size; j++)
                {
                    var row = m2[j];
                    float sum = 0;
                    for (int x = 0; x < Size; x++)
                        sum += row[x] * column[x];
                    m3[j][i] = sum;
                }
            }
            return m3;
        }

        public static Bitmap ProcessBitmap(Bitmap inBitmap, ImageAttributes imageAttributes, PixelFormat pixelFormat = PixelFormat.Undefined)
        {
            // 出力画像をimageを同じサイズで新規作成する
            var outBitmap = new Bitmap(inBitmap.Width, inBitmap.Height, pixelFormat == PixelFormat.Undefined
                ? ((inBitmap.PixelFormat & PixelFormat.Indexed) != 0 ? PixelFormat.Format32bppArgb : inBitmap.PixelFormat) : pixelFormat);

            using (Graphics g = Graphics.FromImage(outBitmap))
                g.DrawImage(inBitmap,
                    new Rectangle(0, 0, inBitmap.Width, inBitmap.Height),
                    0, 0, inBitmap.Width, inBitmap.Height,
                    GraphicsUnit.Pixel,
                    imageAttributes);
            // The caller owns the new bitmap and must dispose it. The input bitmap is left
            // untouched.
            return outBitmap;
        }
    }
}
