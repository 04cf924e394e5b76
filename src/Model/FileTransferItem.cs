/*
 * Describes one entry in a file browser listing, which may be a volume, directory, parent link or
 * file, and derives display values from its raw properties. Icon picks an image by testing the
 * entry kind in a fixed order. LastUpdatedText and FileSizeText turn unset values into blank text
 * and otherwise format them, the size through ToPrettySize.
 */
using System;
using System.IO;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace VelmeVex.Model
{
    public class FileTransferItem
    {
        /// <summary>
        /// Binary multiples, each step times 1024, so OneTb is 2^40 bytes and still fits in a long.
        /// </summary>
        private const long OneKb = 1024;
        private const long OneMb = OneKb * 1024;
        private const long OneGb = OneMb * 1024;
        private const long OneTb = OneGb * 1024;

        public ImageSource Icon
        {
            get
            {
                // Checks run in this order, so an entry flagged as both volume and directory shows
                // the volume image; every get builds a new image.
                if (IsVolume)
                {
                    return new BitmapImage(new Uri(@"pack://application:,,,/Images/volume.png"));
                }
                if (IsDirectory)
                {
                    return new BitmapImage(new Uri(@"pack://application:,,,/Images/group.png"));
                }
                // No icon for parent directory back reference
                if (string.Compare(FileName, "..", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return null;
                }
                // A path that no longer exists on disk gets the generic image instead of an
                // extracted icon.
                if (!File.Exists(FilePath))
                {
                    return new BitmapImage(new Uri(@"pack://application:,,,/Images/vital-stats01.png")); 
                }
                using System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(FilePath);
                if (icon == null)
                {
                    return new BitmapImage(new Uri(@"pack://application:,,,/Images/vital-stats01.png"));
                }
                // Converts the Win32 icon handle into a WPF bitmap at its native size; the bitmap keeps a copy of
                // the pixels, so the icon is released on return.
                return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public DateTime LastUpdated { get; set; }
        public string LastUpdatedText
        {
            get
            {
                // Year 1 is the year of default(DateTime), so an unset timestamp shows blank
                // rather than the minimum date.
                if (LastUpdated.Year == 1)
                {
                    return string.Empty;
                }
                return LastUpdated.ToString();
            }
        }
        public static string ToPrettySize(long value, int decimalPlaces = 0)
        {
            // All four units are rounded first, and the largest whose rounded value exceeds 1
            // wins; exactly 1024 gives a Kb value of 1, which fails the strict test and prints
            // 1024 Bytes, while 1536 rounds to 2 Kb.
            double convertedTb = Math.Round((double)value / (double)OneTb, decimalPlaces);
            double convertedGb = Math.Round((double)value / (double)OneGb, decimalPlaces);
            double convertedMb = Math.Round((double)value / (double)OneMb, decimalPlaces);
            double convertedKb = Math.Round((double)value / (double)OneKb, decimalPlaces);
            if (convertedTb > 1)
            {
                return String.Format("{0} Tb", convertedTb);
            }
            else if (convertedGb > 1)
            {
                return String.Format("{0} Gb", convertedGb);
            }
            else if (convertedMb > 1)
            {
                return String.Format("{0} Mb", convertedMb);
            }
            else if (convertedKb > 1)
            {
                return String.Format("{0} Kb", convertedKb);
            }
            else
            {
                return String.Format("{0} Bytes", Math.Round((double)value, decimalPlaces));
            }
        }
        public long FileSize { get; set; }
        public string FileSizeText
        {
            get
            {
                // A zero size shows blank, so an empty file looks the same as an entry with no
                // size.
                if (FileSize == 0)
                {
                    return string.Empty;
                }
                return ToPrettySize(FileSize);
            }
        }
        public bool IsVolume { get; set; }
        public bool IsDirectory { get; set; }
    }
}
