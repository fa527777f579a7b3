/*
 * Writes a JPEG thumbnail of an image file, shrunk on each side by an integer factor, at a chosen
 * encoder quality.
 */
namespace sysBaseBll {
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    
    
    public class imageHelper {
        
        /// <summary>
        /// Integer division sets the size, so 300x150 with multiple 3 gives 100x50; a multiple of
        /// zero throws DivideByZeroException.
        /// </summary>
        public void getThumImage(string sourceFile, long quality, int multiple, string outputFile) {
            using (Image source = Image.FromFile(sourceFile))
            using (Bitmap thum = new Bitmap(source, source.Width / multiple, source.Height / multiple)) {
                ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.FormatID == ImageFormat.Jpeg.Guid);
                EncoderParameters parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                // The saved bytes are JPEG whatever extension outputFile has.
                thum.Save(outputFile, jpeg, parameters);
            }
        }
    }
}
