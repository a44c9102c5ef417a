/*
 * Re-encodes image bytes as JPEG or PNG and can shrink them, with quality settings taken from
 * PulseConfiguration.Current. SaveImage forwards to SaveImageWpf, which decodes the first frame
 * with WPF, picks an output format, works out the target pixel size, scales through Resize and
 * encodes. SaveImageGdi applies the same decision steps with System.Drawing and initGraphics. Both
 * return the input array untouched when nothing needs changing and report the chosen MIME type
 * through an out parameter. Both can pass progressive JPEG encoding to an external cjpeg
 * executable through temporary files.
 */
using System;
using MongoDB.Bson;
using System.Drawing;
using System.Drawing.Imaging;
using Pulse.Data;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Diagnostics;
using System.Windows.Media.Effects;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using Encoder = System.Drawing.Imaging.Encoder;
using MongoDB.Bson.Serialization.Attributes;

namespace Pulse
{
    public static class ImageUtility
    {
        /// <summary>
        /// Maps the configured scaling quality onto GDI+ interpolation, compositing and smoothing
        /// settings. A value other than High, Medium or Low leaves the Graphics defaults in place.
        /// </summary>
        static void initGraphics(Graphics g)
        {
            switch (PulseConfiguration.Current.ImageScalingQuality)
            {
                case ImageScalingQuality.High:
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    break;
                case ImageScalingQuality.Medium:
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bicubic;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    break;
                case ImageScalingQuality.Low:
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    break;
            }
        }

        /// <summary>
        /// Searches the installed codec list for the entry whose FormatID matches the format's
        /// Guid, and returns null when none matches.
        /// </summary>
        static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Translates an explicit content type into a GDI+ format, with null meaning JPEG. Any
        /// other value throws NotSupportedException, including "auto", which both callers handle
        /// before calling this.
        /// </summary>
        static ImageFormat getImageFormat(string contentType)
        {
            switch (contentType)
            {
                case "image/jpeg":
                case null:
                    return ImageFormat.Jpeg;
                case "image/png":
                    return ImageFormat.Png;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Scales a frame to exactly width by height pixels and does not keep the aspect ratio;
        /// callers work out the proportional size first. The frame is stretched into a rectangle
        /// inside a DrawingGroup whose scaling mode follows the configuration: Medium maps to WPF's
        /// LowQuality, and anything other than High or Medium maps to NearestNeighbor.
        /// </summary>
        public static BitmapFrame Resize(BitmapFrame photo, int width, int height)
        {
            BitmapScalingMode quality;
            if (PulseConfiguration.Current.ImageScalingQuality == ImageScalingQuality.High)
            {
                quality = BitmapScalingMode.HighQuality;
            }
            else if (PulseConfiguration.Current.ImageScalingQuality == ImageScalingQuality.Medium)
            {
                quality = BitmapScalingMode.LowQuality;
            }
            else
            {
                quality = BitmapScalingMode.NearestNeighbor;
            }
            DrawingGroup dg = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(dg, quality);
            dg.Children.Add(new ImageDrawing(
                photo,
               new Rect(0, 0, width, height)));
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            drawingContext.DrawDrawing(dg);
            // At 96 DPI one device-independent unit is one pixel, so the width by height rectangle
            // drawn above fills this bitmap exactly.
            RenderTargetBitmap resizedImage = new RenderTargetBitmap(
                (int)width, (int)height,         // Resized dimensions
                96, 96,                          // Default DPI values
                PixelFormats.Default);           // Default pixel format
            // The context has to be closed before Render, because a DrawingVisual only takes the
            // recorded drawing commands once its context is closed.
            drawingContext.Close();
            resizedImage.Render(drawingVisual);
            return BitmapFrame.Create(resizedImage);

        }

        /// <summary>
        /// Convenience overload that discards the chosen MIME type. Both SaveImage overloads use
        /// the WPF path, not SaveImageGdi.
        /// </summary>
        public static byte[] SaveImage(byte[] data, int width = 0, int height = 0, string contentType = null, bool allowResave = false)
        {
            string outputContentType;
            return SaveImageWpf(data, out outputContentType, width, height, contentType, allowResave);
        }

        public static byte[] SaveImage(byte[] data, out string outputContentType, int width = 0, int height = 0, string contentType = null, bool allowResave = false)
        {
            return SaveImageWpf(data, out outputContentType, width, height, contentType, allowResave);
        }

        /// <summary>
        /// GDI+ counterpart of SaveImageWpf with the same format and sizing rules, with three
        /// differences. Its no-op shortcut ignores allowResave, it draws through initGraphics, and
        /// its progressive branch always builds the cjpeg path from UtilitiesFolder.
        /// </summary>
        public static byte[] SaveImageGdi(byte[] data, out string outputContentType, int width = 0, int height = 0, string contentType = null, bool allowResave = false)
        {
            outputContentType = null;
            // With no size and no content type there is nothing to do, so the original bytes come
            // back and outputContentType stays null.
            if (width == 0 && height == 0 && contentType == null)
            {
                return data;
            }
            using (var mem2 = new MemoryStream(data, true))
            {
                using (Image original = Image.FromStream(mem2))
                {
                    ImageFormat imageFormat;
                    var isSrcImage = false;
                    // "auto" picks the format from the source. JPEG is forced when JPEG previews
                    // are on and resaving is allowed. Otherwise JPEG stays JPEG and PNG stays PNG
                    // (both flagged as the source format), GIF and BMP become PNG, and anything
                    // else becomes JPEG.
                    if (contentType == "auto")
                    {
                        if (PulseConfiguration.Current.JpegPreviews && allowResave)
                        {
                            isSrcImage = false;
                            imageFormat = ImageFormat.Jpeg;
                        }
                        else if (original.RawFormat.Guid == ImageFormat.Jpeg.Guid)
                        {
                            isSrcImage = true;
                            imageFormat = ImageFormat.Jpeg;
                        }
                        else if (original.RawFormat.Guid == ImageFormat.Png.Guid)
                        {
                            isSrcImage = true;
                            imageFormat = ImageFormat.Png;
                        }
                        else if (original.RawFormat.Guid == ImageFormat.Gif.Guid || original.RawFormat.Guid == ImageFormat.Bmp.Guid)
                        {
                            imageFormat = ImageFormat.Png;
                        }
                        else
                        {
                            imageFormat = ImageFormat.Jpeg;
                        }
                    }
                    else
                    {
                        imageFormat = getImageFormat(contentType);
                    }
                    //force format
                    if (imageFormat.Guid == ImageFormat.Jpeg.Guid)
                    {
                        // The out type is set before the early return below, which only happens
                        // for a source already in the chosen format, so the caller still gets the
                        // correct type.
                        outputContentType = "image/jpeg";
                    }
                    else
                    {
                        outputContentType = "image/png";
                    }

                    // Without allowResave, a JPEG or PNG source kept in its own format is returned
                    // as is when no size was requested or the size already matches, so it is not
                    // re-encoded.
                    if (!allowResave)
                    {
                        if (isSrcImage)
                        {
                            if (width == original.Width && height == original.Height || (width == 0 && height == 0))
                            {
                                return data;
                            }
                        }
                    }
                    // Requested sizes are clamped to the source, so images are only ever shrunk
                    // and a 0 stays 0. An 800x600 source asked for width 400 and height 0 gets
                    // height 600*400/800 = 300. Asked for width 1000, it is clamped to 800 and the
                    // height becomes 600. When both sizes are nonzero each is kept as clamped, so
                    // the aspect ratio can change.
                    width = Math.Min(original.Width, width);
                    height = Math.Min(original.Height, height);
                    if (width == 0 && height == 0)
                    {
                        width = original.Width;
                        height = original.Height;
                    }
                    else if (width != 0)
                    {
                        if (height == 0)
                        {
                            height = original.Height * width / original.Width;
                        }
                    }
                    else if (height != 0 && width == 0)
                    {
                        // A height-only request scales the width the same way, with integer
                        // division truncating; a 600x800 source at height 500 gives width 375.
                        width = original.Width * height / original.Height;
                    }

                    // The scaled image is drawn onto a new 32-bit ARGB canvas, so PNG output keeps
                    // an alpha channel.
                    using (Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        // For GIF sources the bitmap's default transparent color is made
                        // transparent before drawing, so that transparency carries into the ARGB
                        // canvas.
                        if (original.RawFormat.Guid == ImageFormat.Gif.Guid)
                        {
                            ((Bitmap)original).MakeTransparent();
                        }
                        using (var g = Graphics.FromImage(bmp))
                        {
                            initGraphics(g);
                            // Stretches the whole source rectangle into the clamped target
                            // rectangle, using the quality settings from initGraphics.
                            g.DrawImage(original, new Rectangle(0, 0, width, height), new Rectangle(0, 0, original.Width, original.Height), GraphicsUnit.Pixel);
                            if (imageFormat.Guid == ImageFormat.Png.Guid)
                            {
                                try
                                {
                                    outputContentType = "image/png";
                                    using (var mem = new MemoryStream())
                                    {
                                        bmp.Save(mem, ImageFormat.Png);
                                        return mem.ToArray();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    throw new InvalidOperationException(string.Format("Unable to save PNG image {0},{1}", width, height, PulseConfiguration.Current.JpegQuality), ex);
                                }
                            }
                            try
                            {
                                outputContentType = "image/jpeg";
                                using (var mem = new MemoryStream())
                                {
                                    // Non-progressive JPEG uses the GDI+ codec with a single
                                    // Quality parameter taken from JpegQuality.
                                    if (!PulseConfiguration.Current.JpegProgressive)
                                    {
                                        ImageCodecInfo myImageCodecInfo = GetEncoder(ImageFormat.Jpeg);
                                        Encoder myEncoder = Encoder.Quality;
                                        EncoderParameters myEncoderParameters = new EncoderParameters(1);
                                        EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, (long)PulseConfiguration.Current.JpegQuality);
                                        myEncoderParameters.Param[0] = myEncoderParameter;
                                        bmp.Save(mem, myImageCodecInfo, myEncoderParameters);
                                        return mem.ToArray();
                                    }
                                    else
                                    {
                                        // For progressive JPEG, the canvas is written to a BMP
                                        // temp file and cjpeg encodes it into a second temp file.
                                        // This thread blocks until the process exits.
                                        var tmp = Path.GetTempFileName();
                                        bmp.Save(tmp, ImageFormat.Bmp);
                                        var tmp2 = Path.GetTempFileName();
                                        var psi2 = new ProcessStartInfo(Path.Combine(PulseConfiguration.Current.UtilitiesFolder, "libjpeg\\cjpeg.exe"), string.Format(@"-progressive -quality {2} ""{0}"" ""{1}""", tmp, tmp2, PulseConfiguration.Current.JpegQuality));
                                        psi2.UseShellExecute = false;
                                        var p2 = Process.Start(psi2);
                                        p2.WaitForExit();
                                        System.IO.File.Delete(tmp);
                                        var result = System.IO.File.ReadAllBytes(tmp2);
                                        System.IO.File.Delete(tmp2);
                                        // GetTempFileName creates the output file empty, so a
                                        // zero-length result means cjpeg wrote nothing and is
                                        // treated as a failure.
                                        if (result.Length == 0)
                                        {
                                            throw new InvalidOperationException("Unable to encode jpeg");
                                        }
                                        return result;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Every JPEG failure, including the empty-output case above, is
                                // rethrown with the size and quality, and the original exception
                                // is kept as the inner exception.
                                throw new InvalidOperationException(string.Format("Unable to save JPEG image {0},{1} quality:{2}", width, height, PulseConfiguration.Current.JpegQuality), ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Main encoder behind SaveImage. Unlike SaveImageGdi, allowResave turns off the no-op
        /// shortcut, so with resaving allowed even a call with no size or type is decoded and
        /// re-encoded. In that case a null contentType yields JPEG.
        /// </summary>
        public static byte[] SaveImageWpf(byte[] data, out string outputContentType, int width = 0, int height = 0, string contentType = null, bool allowResave = false)
        {
            outputContentType = null;
            if (!allowResave)
            {
                if (width == 0 && height == 0 && contentType == null)
                {
                    return data;
                }
            }
            string cjpeg = null;
            // With no utilities folder configured, cjpeg stays null and JPEG output falls back to
            // the WPF encoder even when progressive output is configured.
            if (PulseConfiguration.Current.UtilitiesFolder != null)
            {
                cjpeg = Path.Combine(PulseConfiguration.Current.UtilitiesFolder, "libjpeg\\cjpeg.exe");
            }
            // The stream stays open for the whole method because BitmapCacheOption.None decodes
            // pixels lazily from it when the frame is first used.
            using (var mem2 = new MemoryStream(data, true))
            {
                BitmapDecoder original = BitmapDecoder.Create(mem2, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.None);
                // Only the first frame is used, so any further frames in the source are dropped.
                var originalFrame = original.Frames[0];
                ImageFormat imageFormat;
                var isSrcImage = false;
                // Uses the same "auto" rules as SaveImageGdi, but reads the source format from the
                // decoder's CodecInfo.MimeTypes. That is a comma-separated string, so each check
                // is a substring match.
                if (contentType == "auto")
                {
                    if (PulseConfiguration.Current.JpegPreviews && allowResave)
                    {
                        isSrcImage = false;
                        imageFormat = ImageFormat.Jpeg;
                    }
                    else if (original.CodecInfo.MimeTypes.Contains("image/jpeg"))
                    {
                        isSrcImage = true;
                        imageFormat = ImageFormat.Jpeg;
                    }
                    else if (original.CodecInfo.MimeTypes.Contains("image/png"))
                    {
                        isSrcImage = true;
                        imageFormat = ImageFormat.Png;
                    }
                    else if (original.CodecInfo.MimeTypes.Contains("image/gif") || original.CodecInfo.MimeTypes.Contains("image/bmp"))
                    {
                        imageFormat = ImageFormat.Png;
                    }
                    else
                    {
                        imageFormat = ImageFormat.Jpeg;
                    }
                }
                else
                {
                    imageFormat = getImageFormat(contentType);
                }
                //force format
                if (imageFormat.Guid == ImageFormat.Jpeg.Guid)
                {
                    outputContentType = "image/jpeg";
                }
                else
                {
                    outputContentType = "image/png";
                }

                // The original bytes come back only for a JPEG or PNG source kept in its own
                // format, when resaving is not allowed and the size is unchanged or not given.
                if (isSrcImage && !allowResave)
                {
                    if (width == originalFrame.PixelWidth && height == originalFrame.PixelHeight || (width == 0 && height == 0))
                    {
                        return data;
                    }
                }
                // Applies the same clamping and proportional fill as the GDI path, in pixels of
                // the decoded frame; a 1200x900 frame with width 300 and height 0 becomes 300x225.
                width = Math.Min(originalFrame.PixelWidth, width);
                height = Math.Min(originalFrame.PixelHeight, height);
                if (width == 0 && height == 0)
                {
                    width = originalFrame.PixelWidth;
                    height = originalFrame.PixelHeight;
                }
                else if (width != 0)
                {
                    if (height == 0)
                    {
                        height = originalFrame.PixelHeight * width / originalFrame.PixelWidth;
                    }
                }
                else if (height != 0 && width == 0)
                {
                    width = originalFrame.PixelWidth * height / originalFrame.PixelHeight;
                }



                // Resize stretches to exactly these dimensions, so the proportional sizes computed
                // above are what keep the aspect ratio.
                var resizedFrame = Resize(originalFrame, width, height);
                if (imageFormat.Guid == ImageFormat.Png.Guid)
                {
                    try
                    {
                        outputContentType = "image/png";
                        using (var mem = new MemoryStream())
                        {
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(resizedFrame);
                            encoder.Save(mem);
                            return mem.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(string.Format("Unable to save PNG image {0},{1}", width, height, PulseConfiguration.Current.JpegQuality), ex);
                    }
                }
                try
                {
                    outputContentType = "image/jpeg";
                    using (var mem = new MemoryStream())
                    {
                        // The built-in JpegBitmapEncoder is used unless progressive output is
                        // configured and a cjpeg path exists. Its QualityLevel only accepts 1 to
                        // 100, so JpegQuality has to lie in that range.
                        if (!PulseConfiguration.Current.JpegProgressive || cjpeg == null)
                        {
                            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                            encoder.QualityLevel = PulseConfiguration.Current.JpegQuality;
                            encoder.Frames.Add(resizedFrame);
                            encoder.Save(mem);
                            return mem.ToArray();
                        }
                        else
                        {
                            // For cjpeg, the resized frame is first saved as an uncompressed BMP
                            // temp file, which becomes the input handed to the external process.
                            var tmp = Path.GetTempFileName();
                            var encoder = new BmpBitmapEncoder();
                            encoder.Frames.Add(resizedFrame);
                            using (var stream = System.IO.File.Create(tmp))
                            {
                                encoder.Save(stream);
                                stream.Close();
                            }
                            // use cjpeg for progressive encode
                            var tmp2 = Path.GetTempFileName();
                            var psi2 = new ProcessStartInfo(cjpeg, string.Format(@"-progressive -quality {2} ""{0}"" ""{1}""", tmp, tmp2, PulseConfiguration.Current.JpegQuality));
                            psi2.UseShellExecute = false;
                            // The process runs with the temp folder as its working directory, and
                            // this thread waits until it exits.
                            psi2.WorkingDirectory = Path.GetDirectoryName(tmp);
                            var p2 = Process.Start(psi2);
                            p2.WaitForExit();
                            System.IO.File.Delete(tmp);
                            var result = System.IO.File.ReadAllBytes(tmp2);
                            System.IO.File.Delete(tmp2);
                            // As in SaveImageGdi, an empty output file means cjpeg did not encode
                            // anything.
                            if (result.Length == 0)
                            {
                                throw new InvalidOperationException("Unable to encode jpeg");
                            }
                            return result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message includes the cjpeg path, which is null when the built-in encoder
                    // was used.
                    throw new InvalidOperationException(string.Format("Unable to save JPEG image {0}x{1} {3} quality:{2}", width, height, PulseConfiguration.Current.JpegQuality, cjpeg), ex);
                }
            }
        }
    }
}
