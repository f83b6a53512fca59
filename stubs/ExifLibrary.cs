// Stand-in for ExifLibrary (ExifFile, ExifAscii, ExifProperty, ExifPropertyFactory, ExifTag), of which
// ImageUtils calls only these members; it is not served. The tags are really written into the
// file: the work is handed on to Magick.NET's ExifProfile.
using System.Collections.Generic;
using System.Text;
using ImageMagick;

namespace ExifLibrary
{
    public enum ExifTag
    {
        Make = 0x010F,
        Model = 0x0110
    }

    public enum IFD
    {
        Zeroth
    }

    public enum ByteOrder
    {
        LittleEndian,
        BigEndian
    }

    /// <summary>A tag as it is stored in the file: its id and its ASCII bytes with the closing zero.</summary>
    public class ExifInteroperability
    {
        public ushort TagID;
        public byte[] Data;
    }

    public abstract class ExifProperty
    {
        public ExifTag Tag { get; protected set; }
        public IFD IFD { get; protected set; }
        public abstract ExifInteroperability Interoperability { get; }
    }

    public class ExifAscii : ExifProperty
    {
        public string Value;

        public ExifAscii(ExifTag tag, string value)
        {
            Tag = tag;
            IFD = IFD.Zeroth;
            Value = value;
        }

        public override ExifInteroperability Interoperability
        {
            get { return new ExifInteroperability { TagID = (ushort)Tag, Data = Encoding.ASCII.GetBytes(Value + "\0") }; }
        }
    }

    public static class ExifPropertyFactory
    {
        public static ExifProperty Get(ExifInteroperability interoperability, ByteOrder byteOrder, IFD ifd)
        {
            return new ExifAscii((ExifTag)interoperability.TagID, Encoding.ASCII.GetString(interoperability.Data).TrimEnd('\0'));
        }
    }

    public class ExifPropertyCollection : Dictionary<ExifTag, ExifProperty>
    {
        /// <summary>Adds the property, replacing one of the same tag.</summary>
        public new void Add(ExifTag key, ExifProperty value)
        {
            this[key] = value;
        }
    }

    public class ExifFile
    {
        private static readonly Dictionary<ExifTag, ExifTag<string>> MagickTags = new Dictionary<ExifTag, ExifTag<string>>
        {
            { ExifTag.Make, ImageMagick.ExifTag.Make },
            { ExifTag.Model, ImageMagick.ExifTag.Model }
        };

        private byte[] _imageData;

        public ByteOrder ByteOrder { get; private set; }

        public ExifPropertyCollection Properties { get; private set; }

        public static ExifFile Read(string filename)
        {
            var file = new ExifFile { _imageData = System.IO.File.ReadAllBytes(filename), Properties = new ExifPropertyCollection() };
            using (var image = new MagickImage(file._imageData))
            {
                // The TIFF header after "Exif\0\0" says "MM" for big endian.
                IExifProfile profile = image.GetExifProfile();
                byte[] exif = profile != null ? profile.ToByteArray() : null;
                file.ByteOrder = exif != null && exif.Length > 6 && exif[6] == 'M' ? ByteOrder.BigEndian : ByteOrder.LittleEndian;
            }
            return file;
        }

        public void Save(string filename)
        {
            using (var image = new MagickImage(_imageData))
            {
                IExifProfile profile = image.GetExifProfile() ?? new ExifProfile();
                foreach (ExifProperty property in Properties.Values)
                {
                    profile.SetValue(MagickTags[property.Tag], ((ExifAscii)property).Value);
                }
                image.SetProfile(profile);
                image.Write(filename);
            }
        }
    }
}
