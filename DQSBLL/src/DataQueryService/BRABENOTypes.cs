/*
 * XML-serialisable request shapes: FileObject carries a file path with its bytes for uploads and
 * deletes; FileInfoObject names a file, offset and chunk size for downloads.
 */
#region Using

using System.Xml.Serialization;

#endregion


namespace DataQueryService
{
    [XmlRoot(Namespace = "http://tempuri.org/")]
    public class FileObject
    {
        public string fileFullName;
        public byte[] fileBytes;
    }

    [XmlRoot(Namespace = "http://tempuri.org/")]
    public class FileInfoObject
    {
        public string fileName;
        public long offset;
        public int bufferSize;
    }
}
