/*
 * Turns a null-terminated path into a Windows Shell thumbnail and returns it as a GDI bitmap
 * handle through hBmp. The shell thumbnail is requested at the wanted size, capped at 256 per
 * side. If no cap applied, its handle is returned directly. Otherwise the thumbnail is scaled to
 * fit and centred on a black canvas of the exact wanted size. The method returns 1 on success and
 * 0 otherwise, swallowing exceptions and disposing the shell object in every case.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

static class Thumbnails
{
    internal static unsafe int GetFileBitmap(sbyte* szFileName, int nWidth, int nHeight, int* hBmp)
    {
        Microsoft.WindowsAPICodePack.Shell.ShellObject shellobject = null;
        try
        {
            string filePath = new string(szFileName);
            shellobject = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(filePath);

            if (shellobject != null)
            {
                System.Windows.Size iconSize = new System.Windows.Size(256, 256);
                System.Drawing.Size imageSize = new System.Drawing.Size();
                // Each side is capped at 256 independently, so a 400x100 request becomes 256x100
                // here.
                if (nWidth < 256)
                {
                    imageSize.Width = nWidth;
                }
                else
                {
                    imageSize.Width =  256;
                }
                if (nHeight < 256)
                {
                    imageSize.Height = nHeight;
                }
                else
                {
                    imageSize.Height = 256;
                }

                iconSize.Width = imageSize.Width;
                iconSize.Height = imageSize.Height;
                // Setting CurrentSize before reading Bitmap makes the shell render at the capped
                // size.
                shellobject.Thumbnail.CurrentSize = iconSize;

                if (shellobject.Thumbnail.Bitmap != null)
                {
                    // This is true only when neither side was capped. The caller then owns the GDI
                    // handle from GetHbitmap and must release it.
                    if (nWidth == imageSize.Width && nHeight == imageSize.Height)
                        *hBmp = (int)shellobject.Thumbnail.Bitmap.GetHbitmap();
                    else
                    {
                        System.Drawing.Brush bgBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
                        // The smaller ratio keeps the aspect and fits both sides. For a 256x128
                        // thumbnail and a 400x300 request, the ratios are 1.5625 and 2.34. Using
                        // 1.5625 gives 400x200.
                        double nRatio = Math.Min(
                            (double)nWidth / shellobject.Thumbnail.Bitmap.Width,
                            (double)nHeight / shellobject.Thumbnail.Bitmap.Height);

                        System.Drawing.Bitmap oBitmap = new System.Drawing.Bitmap(nWidth, nHeight);
                        System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(oBitmap);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                        int nNewWidth = (int)(shellobject.Thumbnail.Bitmap.Width * nRatio);
                        int nNewHeight = (int)(shellobject.Thumbnail.Bitmap.Height * nRatio);

                        System.Drawing.Rectangle rcBackground = new System.Drawing.Rectangle(
                            0, 0, nWidth, nHeight);

                        g.FillRectangle(bgBrush, rcBackground);

                        // The image is centred, so the 400x200 example sits at y=50 with black
                        // bands above and below.
                        System.Drawing.Rectangle rcImage = new System.Drawing.Rectangle(
                            (nWidth - nNewWidth) / 2,
                            (nHeight - nNewHeight) / 2,
                            nNewWidth, nNewHeight);
                        g.DrawImage(shellobject.Thumbnail.Bitmap, rcImage);

                        *hBmp = (int)oBitmap.GetHbitmap();
                        // The drawing objects are disposed, but the returned handle stays valid
                        // because GetHbitmap copied the pixels.
                        g.Dispose();
                        bgBrush.Dispose();
                        oBitmap.Dispose();
                    }

                    return 1;
                }
            }

        } // try
        catch { }
        finally
        {
            if (shellobject != null)
                shellobject.Dispose();
        }

        // Reached when the shell object or its bitmap is null, or after any exception.
        return 0;
    }
}
