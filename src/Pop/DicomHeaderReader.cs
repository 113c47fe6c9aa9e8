/*
 * Parses a DICOM Part 10 file into a map from tag to text. After the 128-byte preamble and the
 * DICM marker, it walks the elements in order. String-typed values at top level are kept, and the
 * rest are skipped by length. Whether an element has an explicit VR depends on the transfer syntax
 * already read into the same map, so the meta group must come before the data set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Pop
{
  /// <summary>
  /// Top-level string elements of a Part 10 file, explicit or implicit VR little endian.
  /// </summary>
  internal class DicomHeaderReader
  {
    public const uint SopInstanceUid = 0x00080018;
    public const uint Modality = 0x00080060;
    public const uint PatientName = 0x00100010;
    public const uint PatientID = 0x00100020;
    public const uint SeriesInstanceUid = 0x0020000E;

    /// <summary>
    /// Tag to trimmed text, or null for a file that is not DICOM or ends early.
    /// </summary>
    public static IDictionary<uint, string> Read(string _path)
    {
      try
      {
        using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new BinaryReader(stream))
        {
          stream.Seek(128, SeekOrigin.Begin);
          // A file shorter than 132 bytes yields fewer than four bytes here, so the check fails
          // and null is returned.
          if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
            return null;

          var elements = new Dictionary<uint, string>();
          // The same dictionary is both the output and where IsExplicit looks up the transfer
          // syntax.
          new DicomHeaderReader(reader, elements).ReadElements(elements);
          return elements;
        }
      }
      catch (EndOfStreamException)
      {
        return null;
      }
    }

    private DicomHeaderReader(BinaryReader _reader, IDictionary<uint, string> _elements)
    {
      mReader = _reader;
      mElements = _elements;
    }

    /// <summary>
    /// Reads up to the end of the file or a delimiter; _elements is null inside a sequence.
    /// </summary>
    private void ReadElements(IDictionary<uint, string> _elements)
    {
      var stream = mReader.BaseStream;
      // The top-level walk ends at end of stream, and a nested walk also ends at a delimiter.
      while (stream.Position < stream.Length)
      {
        // Group then element, each a little-endian 16-bit value. For example, group 0x0010 and
        // element 0x0020 combine to 0x00100020.
        var tag = (uint)mReader.ReadUInt16() << 16 | mReader.ReadUInt16();
        if (tag == ItemDelimitation || tag == SequenceDelimitation)
        {
          // Skips the delimiter's four-byte length field.
          mReader.ReadUInt32();
          return;
        }

        string vr = null;
        uint length;
        // Tags in group FFFE never carry a VR, so they take the four-byte length path.
        if (tag >> 16 != ItemGroup && IsExplicit(tag))
        {
          vr = Encoding.ASCII.GetString(mReader.ReadBytes(2));
          // These VRs have two reserved bytes and then a four-byte length, while the others have a
          // two-byte length.
          if (LongVRs.Contains(vr))
          {
            mReader.ReadUInt16();
            length = mReader.ReadUInt32();
          }
          else
            length = mReader.ReadUInt16();
        }
        else
          length = mReader.ReadUInt32();

        if (length == UndefinedLength)
          ReadElements(null);
        else if (_elements != null && (vr == null || StringVRs.Contains(vr)))
        {
          var value = mReader.ReadBytes((int)length);
          // Implicit VR names no VR: only text is taken.
          if (vr != null || value.All(b => b == 0 || b >= 0x20 || char.IsWhiteSpace((char)b)))
            _elements[tag] = Encoding.UTF8.GetString(value).Trim(' ', '\0');
        }
        else
          stream.Seek(length, SeekOrigin.Current);
      }
    }

    private bool IsExplicit(uint _tag)
    {
      string syntax;
      // Group 0002 is always explicit. Other elements are explicit unless the transfer syntax read
      // so far equals ImplicitLittleEndian, so a file with no transfer syntax is read as explicit.
      return _tag >> 16 == MetaGroup || !mElements.TryGetValue(TransferSyntaxUid, out syntax) || syntax != ImplicitLittleEndian;
    }

    private const uint MetaGroup = 0x0002;
    private const uint TransferSyntaxUid = 0x00020010;
    private const string ImplicitLittleEndian = "1.2.840.10008.1.2";
    private const uint ItemGroup = 0xFFFE;
    private const uint ItemDelimitation = 0xFFFEE00D;
    private const uint SequenceDelimitation = 0xFFFEE0DD;
    private const uint UndefinedLength = 0xFFFFFFFF;
    private static readonly HashSet<string> LongVRs = new HashSet<string> { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };
    private static readonly HashSet<string> StringVRs = new HashSet<string> { "AE", "AS", "CS", "DA", "DS", "DT", "IS", "LO", "LT", "PN", "SH", "ST", "TM", "UC", "UI", "UR", "UT" };
    private readonly BinaryReader mReader;
    private readonly IDictionary<uint, string> mElements;
  }
}
