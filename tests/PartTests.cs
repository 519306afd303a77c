/*
 * Tests Thumbnails.GetFileBitmap by calling it as a native caller would, with an ANSI string in
 * unmanaged memory and a pointer to an int that receives the bitmap handle. The int starts at 7,
 * so a result of 1 with a nonzero handle shows success, and a result of 0 with the handle still at
 * 7 shows that a failed call left it untouched.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Tests
{
    public class PartTests
    {
        /// <summary>Calls GetFileBitmap as a native caller does; hBmp starts at 7.</summary>
        private static unsafe int GetFileBitmap(string strFile, int nWidth, int nHeight, out int hBmp)
        {
            // The ANSI copy ends with a null and lives in unmanaged memory until it is freed after
            // the call.
            IntPtr szFile = Marshal.StringToHGlobalAnsi(strFile);
            int h = 7;
            // h is a local variable, so taking its address needs no fixed block.
            int nRet = Thumbnails.GetFileBitmap((sbyte*)szFile, nWidth, nHeight, &h);
            Marshal.FreeHGlobal(szFile);
            hBmp = h;
            return nRet;
        }

        [Fact]
        public void GetFileBitmapHandsOutAThumbnailOfAPicture()
        {
            string strPng = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // A 40 by 20 picture is asked for at two different thumbnail sizes below, 100 by 50
            // and 400 by 100.
            using (Bitmap bmp = new Bitmap(40, 20))
            {
                bmp.SetPixel(0, 0, Color.Red);
                bmp.Save(strPng, ImageFormat.Png);
            }
            int hBmp;
            Assert.Equal(1, GetFileBitmap(strPng, 100, 50, out hBmp));
            Assert.NotEqual(0, hBmp);
            Assert.Equal(1, GetFileBitmap(strPng, 400, 100, out hBmp));
            Assert.NotEqual(0, hBmp);
            File.Delete(strPng);
        }

        [Fact]
        public void GetFileBitmapFailsForAMissingFileOrNoPicture()
        {
            string strText = Path.GetTempFileName();
            File.WriteAllText(strText, "non sono una immagine");
            int hBmp;
            // A missing file and a file holding text both give 0 and leave the handle at its
            // starting 7.
            Assert.Equal(0, GetFileBitmap(strText + ".manca", 100, 100, out hBmp));
            Assert.Equal(7, hBmp);
            Assert.Equal(0, GetFileBitmap(strText, 100, 100, out hBmp));
            Assert.Equal(7, hBmp);
            File.Delete(strText);
        }
    }
}
