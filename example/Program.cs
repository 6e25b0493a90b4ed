/*
 * Builds a ScanProperties from an opened TZFImporter and prints it as indented JSON, followed by
 * the image sizes. Main exits with 1 on a wrong argument count or a failed open, and with 0 after
 * printing. Values are copied field by field from the importer. The registration frame goes
 * through ToXYZ, and the scan time is read by path rather than from the open importer. The using
 * block disposes the importer after the last print, or when any step inside it throws.
 */
using System;
using Newtonsoft.Json;

namespace TZF.Net.Example
{
    /// <summary>
    /// Opens a scan file with TZFImporter, prints its properties as a ScanProperties in JSON, then
    /// the sizes of its images.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Copies the three components of the importer's own XYZ type into the XYZ that
        /// ScanProperties stores.
        /// </summary>
        private static XYZ ToXYZ(TZFImporter.XYZ value)
        {
            return new XYZ(value.X, value.Y, value.Z);
        }

        public static int Main(string[] args)
        {
            // Exactly one path is expected, and any other count stops here before a file is
            // touched.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TZF.Net.Example FILE");
                return 1;
            }
            TZFImporter importer;
            try
            {
                // Any exception from the constructor is caught, including the plain Exception a
                // missing file raises, so nothing has been printed before the error message.
                importer = new TZFImporter(args[0]);
            }
            catch (Exception)
            {
                Console.Error.WriteLine("error: can't open " + args[0]);
                return 1;
            }
            using (importer)
            {
                var properties = new ScanProperties();
                // The importer's counts are wider integer types and are cast down to the int and
                // ulong fields of ScanProperties.
                properties.GridTopology.GridDimension.Height = (int)importer.RowCount;
                properties.GridTopology.GridDimension.Width = (int)importer.ColumnCount;
                properties.GridTopology.PatchHeight = (int)importer.PatchRowCount;
                properties.GridTopology.PatchWidth = (int)importer.PatchColumnCount;
                properties.GridTopology.PreviewWidth = importer.PreviewWidth;
                properties.GridTopology.PreviewHeight = importer.PreviewHeight;
                properties.ScanStateInfo.PointCount = (ulong)importer.PointCount;
                properties.ScanStateInfo.NeedSpeckleCorrection = importer.NeedFiltering;
                properties.ScanStateInfo.Is3DLocked = importer.IsLocked;
                properties.ScanStateInfo.HasBeenProjected = importer.HasBeenReprojected;
                properties.ScanStateInfo.SpatialSamplingDistance = importer.SpatialDistance;
                properties.ScanStateInfo.CompletionLevel = (float)importer.CompletionLevel;
                // Only two frame types arise here: any scan that is not full is written as
                // SectorScan.
                properties.ScanStateInfo.ScanFrame = importer.IsFullScan ? eScanFrameType.FullScan : eScanFrameType.SectorScan;
                // The cast keeps the numeric code, so an importer status is matched to the
                // eTiltCompensationStatus member with the same number, not the same name.
                properties.TiltInfo.TiltCompensation = (eTiltCompensationStatus)importer.TiltCompensationStatus;
                properties.InstrumentInfo.InstrumentName = importer.InstrumentName;
                properties.TextZone.ScanningMode = importer.ScanningMode;
                properties.TextZone.ColorizationMode = importer.ColorizationMode;
                // Guid.ToString() gives the 36-character hyphenated form of each identifier.
                properties.Identification.Scan = importer.UUID.ToString();
                properties.Identification.ParentId = importer.ParentUUID.ToString();

                TZFImporter.Frame registration = importer.Registration;
                properties.RegistrationInformation.Origin = ToXYZ(registration.Origin);
                properties.RegistrationInformation.Frame3D.XDirection = ToXYZ(registration.XDirection);
                properties.RegistrationInformation.Frame3D.YDirection = ToXYZ(registration.YDirection);
                properties.RegistrationInformation.Frame3D.ZDirection = ToXYZ(registration.ZDirection);

                // ScanDateTime returns null when the file has no parsable date. In that case
                // TimeStatus becomes NotAvailable and the null-conditional leaves ScanTimeStart
                // null. Otherwise the "s" format writes the sortable yyyy-MM-ddTHH:mm:ss form.
                DateTime? start = TZFImporter.ScanDateTime(args[0]);
                properties.ScanTimeInfo.TimeStatus.TimeStatus = start.HasValue ? eTimeStatus.Available : eTimeStatus.NotAvailable;
                properties.ScanTimeInfo.ScanTime.ScanTimeStart = start?.ToString("s");

                Console.WriteLine(JsonConvert.SerializeObject(properties, Formatting.Indented));
                // Intensity is a byte array, one byte per grid cell, so its length is the image
                // size in bytes.
                Console.WriteLine("Intensity image: " + importer.Intensity.Length + " bytes");
                Console.WriteLine("Intensity preview: " + importer.PreviewWidth + " x " + importer.PreviewHeight);
                Console.WriteLine("Thumbnail: " + importer.ThumbnailWidth + " x " + importer.ThumbnailHeight);
            }
            return 0;
        }
    }
}
