using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace CSID3TagsLib
{
    public static class Core
    {
        /// <summary>The MIME type of the image's own format, such as "image/png" or "image/jpeg".</summary>
        public static string GetMineType(Image image)
        {
            ImageCodecInfo codec = ImageCodecInfo.GetImageDecoders().FirstOrDefault(c => c.FormatID == image.RawFormat.Guid);
            return codec == null ? "application/octet-stream" : codec.MimeType;
        }
    }
}
