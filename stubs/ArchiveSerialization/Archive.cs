// Stand-in for the ArchiveSerialization library (Archive, ArchiveOp, IArchiveSerialization),
// which no package registry serves. It holds only what MelvoDor.MelvoDorInfo calls: an archive
// over a stream that stores or loads uint, int and string values in order, with a binary
// writer or reader.
using System.IO;
using System.Text;

namespace ArchiveSerialization
{
    /// <summary>Direction of an archive: values are written to the stream or read from it.</summary>
    public enum ArchiveOp
    {
        Store,
        Load,
    }

    /// <summary>An object that writes itself to an archive and reads itself back from one.</summary>
    public interface IArchiveSerialization
    {
        void Serialize(Archive ar);
    }

    /// <summary>
    /// Writes or reads values on a stream in the order they are asked. Strings keep their length,
    /// so empty strings come back as empty strings. The stream is left open.
    /// </summary>
    public class Archive
    {
        private ArchiveOp m_nOp;
        private BinaryWriter m_Writer;
        private BinaryReader m_Reader;

        public Archive(Stream stream, ArchiveOp nOp)
        {
            m_nOp = nOp;
            if (nOp == ArchiveOp.Store)
                m_Writer = new BinaryWriter(stream, Encoding.UTF8, true);
            else
                m_Reader = new BinaryReader(stream, Encoding.UTF8, true);
        }

        public bool IsStoring()
        {
            return m_nOp == ArchiveOp.Store;
        }

        #region Store
        public void Write(uint n) { m_Writer.Write(n); }
        public void Write(int n) { m_Writer.Write(n); }
        public void Write(string s) { m_Writer.Write(s ?? ""); }
        #endregion

        #region Load
        public void Read(out uint n) { n = m_Reader.ReadUInt32(); }
        public void Read(out int n) { n = m_Reader.ReadInt32(); }
        public void Read(out string s) { s = m_Reader.ReadString(); }
        #endregion
    }
}
