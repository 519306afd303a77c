// Plain stand-in for the Windows shell as reached through Microsoft.WindowsAPICodePack.Shell
// (Windows API Code Pack), which no package registry serves and whose shell is not on these
// machines. It holds only what Part's Thumbnails calls: a shell object parsed from a file path
// and its thumbnail, made with System.Drawing from the picture the file holds.
using System.Drawing;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>A file or folder of the file system, found by its path.</summary>
    public class ShellObject : System.IDisposable
    {
        private ShellThumbnail m_Thumbnail;

        private ShellObject(string strPath)
        {
            m_Thumbnail = new ShellThumbnail(strPath);
        }

        /// <summary>The shell object of a path; throws when nothing exists at that path.</summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            if (!File.Exists(parsingName) && !Directory.Exists(parsingName))
                throw new FileNotFoundException("Percorso inesistente", parsingName);
            return new ShellObject(parsingName);
        }

        public ShellThumbnail Thumbnail
        {
            get { return m_Thumbnail; }
        }

        /// <summary>Releases the thumbnail bitmap made for this object.</summary>
        public void Dispose()
        {
            m_Thumbnail.Release();
        }
    }

    /// <summary>The thumbnail of a shell object, made at the size asked in CurrentSize.</summary>
    public class ShellThumbnail
    {
        private string m_strPath;
        private Bitmap m_Bitmap;
        private System.Windows.Size m_BitmapSize;

        internal ShellThumbnail(string strPath)
        {
            m_strPath = strPath;
        }

        public System.Windows.Size CurrentSize { get; set; }

        /// <summary>
        /// The picture of the file scaled to fit within CurrentSize, keeping its proportions;
        /// null when the file is no picture that System.Drawing opens. It is made once for each size,
        /// since the caller reads it several times.
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                if (m_Bitmap == null || m_BitmapSize != CurrentSize)
                {
                    m_BitmapSize = CurrentSize;
                    m_Bitmap = Make();
                }
                return m_Bitmap;
            }
        }

        internal void Release()
        {
            if (m_Bitmap != null)
                m_Bitmap.Dispose();
            m_Bitmap = null;
        }

        private Bitmap Make()
        {
            try
            {
                using (Image image = Image.FromFile(m_strPath))
                {
                    double nRatio = System.Math.Min(CurrentSize.Width / image.Width, CurrentSize.Height / image.Height);
                    Bitmap bitmap = new Bitmap(System.Math.Max(1, (int)(image.Width * nRatio)), System.Math.Max(1, (int)(image.Height * nRatio)));
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
                    }
                    return bitmap;
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
