using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Trích xuất chữ từ ảnh panic log (.png/.jpg/.jpeg/.heic) bằng OCR built-in của Windows 10+
    /// (Windows.Media.Ocr) — offline hoàn toàn, không cần cài phần mềm ngoài, không cần mạng.
    /// Phù hợp với ảnh text chụp màn hình rõ nét (không phải chữ viết tay). HEIC: decoder của
    /// Windows có thể không có codec HEIC; người dùng export JPG/PNG trước khi đọc (hoặc dán tay).
    /// </summary>
    public static class PanicImageOcrService
    {
        /// <summary>
        /// Windows.Media.Ocr needs Windows 10 or later.
        /// </summary>
        public static bool IsSupported => Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10;

        public static string ExtractText(string imagePath)
        {
            if (!IsSupported)
            {
                throw new PanicImageOcrException("Tính năng đọc ảnh (OCR) cần Windows 10 trở lên — máy này chưa hỗ trợ. Dán tay nội dung hoặc dùng \"Chọn file...\" thay thế.");
            }

            if (!File.Exists(imagePath))
            {
                throw new PanicImageOcrException("Không tìm thấy file ảnh.");
            }

            string? preparedPath = null;
            try
            {
                // The temp PNG path is assigned before OCR runs so the finally block can delete it
                // even when recognition throws.
                preparedPath = PreprocessForOcr(imagePath);
                // Blocks on the async OCR call; ConfigureAwait(false) inside keeps this from
                // deadlocking when called from a UI thread.
                return ExtractTextAsync(preparedPath).GetAwaiter().GetResult();
            }
            catch (PanicImageOcrException)
            {
                // Already carries a user-facing message, so it passes through unwrapped.
                throw;
            }
            catch (Exception ex)
            {
                // Unwraps to the innermost exception, since the async and WinRT layers bury the
                // useful message under wrapper exceptions.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }

                throw new PanicImageOcrException("Lỗi đọc ảnh: " + ex.Message);
            }
            finally
            {
                if (preparedPath != null)
                {
                    try
                    {
                        File.Delete(preparedPath);
                    }
                    catch (IOException)
                    {
                        // best-effort dọn dẹp file tạm — Windows có thể còn giữ file sau khi engine OCR đọc xong
                    }
                }
            }
        }

        /// <summary>
        /// Chuyển ảnh chụp màn hình panic log sang thang xám, tăng tương phản và phóng to nếu ảnh gốc
        /// nhỏ — giúp engine OCR built-in ít đọc sai số/ký tự như mã lỗi (0x26BB8...) hay tên process
        /// kiểu "des-billingalerts". Trả về đường dẫn file PNG tạm.
        /// </summary>
        private static string PreprocessForOcr(string sourcePath)
        {
            using Bitmap original = new Bitmap(sourcePath);

            // Images whose longest side is under 1600 px are upscaled to it; larger ones keep
            // their size. Example: 800x400 gets scale 2.0 and becomes 1600x800.
            const int minLongestSide = 1600;
            int longestSide = Math.Max(original.Width, original.Height);
            double scale = longestSide < minLongestSide ? (double)minLongestSide / longestSide : 1;

            // Math.Max(1, ...) keeps a very thin image from rounding to a zero dimension, which
            // Bitmap rejects.
            int newWidth = Math.Max(1, (int)Math.Round(original.Width * scale));
            int newHeight = Math.Max(1, (int)Math.Round(original.Height * scale));

            using Bitmap scaled = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
            using (Graphics gScaled = Graphics.FromImage(scaled))
            {
                gScaled.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gScaled.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                gScaled.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                // Grayscale bằng tổng có trọng số 0.30R + 0.59G + 0.11B — chữ nhiều màu trên nền tối
                // đều thành các mức xám sáng tương ứng.
                var grayscaleMatrix = new ColorMatrix(
                    new[]
                    {
                        new[] { 0.30f, 0.30f, 0.30f, 0, 0 },
                        new[] { 0.59f, 0.59f, 0.59f, 0, 0 },
                        new[] { 0.11f, 0.11f, 0.11f, 0, 0 },
                        new[] { 0f, 0f, 0f, 1, 0 },
                        new[] { 0f, 0f, 0f, 0, 1 },
                    });
                using (var attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(grayscaleMatrix);
                    // The color matrix is applied while drawing, so scaling and grayscale happen
                    // in one pass.
                    gScaled.DrawImage(
                        original,
                        new Rectangle(0, 0, newWidth, newHeight),
                        0, 0, original.Width, original.Height,
                        GraphicsUnit.Pixel,
                        attributes);
                }
            }

            // Tăng tương phản quanh mức xám giữa: f(x) = contrast × (x − 0.5) + 0.5, cắt ở 0..1.
            using Bitmap prepared = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
            using (Graphics gPrepared = Graphics.FromImage(prepared))
            {
                // Hệ số tương phản vừa phải (~1.35) để không làm mất các nét mảnh như dấu '.'.
                float contrast = 1.35f;
                // The offset keeps mid-gray fixed: with contrast 1.35 the offset is -0.175, so 0.5
                // maps to 0.5, 0.8 to 0.905 and 0.2 to 0.095.
                float offset = (1 - contrast) / 2;
                var contrastMatrix = new ColorMatrix(
                    new[]
                    {
                        new[] { contrast, 0, 0, 0, 0 },
                        new[] { 0, contrast, 0, 0, 0 },
                        new[] { 0, 0, contrast, 0, 0 },
                        new[] { 0f, 0f, 0f, 1, 0 },
                        new[] { offset, offset, offset, 0f, 1 },
                    });
                using var attributes = new ImageAttributes();
                attributes.SetColorMatrix(contrastMatrix);
                gPrepared.DrawImage(
                    scaled,
                    new Rectangle(0, 0, newWidth, newHeight),
                    0, 0, newWidth, newHeight,
                    GraphicsUnit.Pixel,
                    attributes);
            }

            // A Guid file name keeps concurrent calls from overwriting each other's temp file.
            var tempPath = Path.Combine(Path.GetTempPath(), $"eltedor_ocr_{Guid.NewGuid():N}.png");
            prepared.Save(tempPath, ImageFormat.Png);
            return tempPath;
        }

        private static async Task<string> ExtractTextAsync(string imagePath)
        {
            using var inputStream = await (
                await Windows.Storage.StorageFile.GetFileFromPathAsync(imagePath).AsTask().ConfigureAwait(false)
            ).OpenAsync(Windows.Storage.FileAccessMode.Read).AsTask().ConfigureAwait(false);

            // The temp file is always PNG, so the decoder here never depends on the source
            // format's codec.
            var decoder = await BitmapDecoder.CreateAsync(inputStream).AsTask().ConfigureAwait(false);
            var softwareBitmap = await decoder.GetSoftwareBitmapAsync().AsTask().ConfigureAwait(false);

            // Ưu tiên engine tiếng Anh (panic log là chữ Latin không dấu); nếu không có thì dùng
            // ngôn ngữ trong hồ sơ người dùng Windows.
            var engine = OcrEngine.TryCreateFromLanguage(new Language("en"))
                ?? OcrEngine.TryCreateFromUserProfileLanguages();

            if (engine == null)
            {
                throw new PanicImageOcrException("Không khởi tạo được engine OCR của Windows — có thể thiếu gói ngôn ngữ, thử cài thêm \"Tiếng Anh\" trong Cài đặt Windows > Thời gian và Ngôn ngữ > Ngôn ngữ.");
            }

            var result = await engine.RecognizeAsync(softwareBitmap).AsTask().ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(result.Text))
            {
                throw new PanicImageOcrException("Không đọc được chữ nào từ ảnh — thử chụp/crop rõ nét hơn, hoặc dán tay nội dung thay vì dùng ảnh.");
            }

            // Never returns empty: a whitespace-only result has already thrown above.
            return result.Text.Trim();
        }
    }
}
