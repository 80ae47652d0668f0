using System;
using System.IO;
using System.Threading.Tasks;

namespace BriroLia.Calibration
{
    public static class CalibrationSheetRenderer
    {
        private const int MaxJpegBytes = 1024 * 1024;

        /// <summary>
        /// Loads the bundled calibration sheet JPEG and builds its print/cut PLT.
        /// Returns null if the JPEG is missing, too large, or PLT build fails.
        /// </summary>
        public static Task<(byte[] Jpeg, string Plt)?> GenerateJpegAsync(int kissDefaultPressure, int perfDefaultPressure, bool kissOnly = false)
        {
            try
            {
                // The sheet image ships with the app. Any read or build exception is turned into a
                // null result.
                string imagePath = Path.Combine(AppContext.BaseDirectory, "Assets", "calibration-sheet.jpg");
                byte[] jpeg = File.ReadAllBytes(imagePath);
                // Files over 1 MiB are rejected rather than sent.
                if (jpeg.Length > MaxJpegBytes)
                    return Task.FromResult<(byte[] Jpeg, string Plt)?>(null);

                string plt = CalibrationSheetPltBuilder.Build(kissDefaultPressure, perfDefaultPressure, kissOnly);
                return Task.FromResult<(byte[] Jpeg, string Plt)?>((jpeg, plt));
            }
            catch (Exception)
            {
                return Task.FromResult<(byte[] Jpeg, string Plt)?>(null);
            }
        }
    }
}
