/*
 * Writes small key-and-value text files into a temporary folder and checks what TZFImporter reads
 * from them. The checks cover both an open importer's properties and its static queries that take
 * a file path. xUnit builds a new instance for each test, so each test gets its own folder, and
 * Dispose deletes that folder afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace TZF.Net.Tests
{
    /// <summary>
    /// Each test writes its own stand-in scan file (format in the README) and reads it back through
    /// TZFImporter, which calls the C stand-in of stubs/.
    /// </summary>
    public class TZFImporterTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory makes a new uniquely named folder under the system temp path,
        /// with this prefix.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("tzf-tests").FullName;

        private string WriteScan(string text)
        {
            // The name is numbered by the count of files already in the folder, so several scans
            // written in one test get scan0.tzf, scan1.tzf and so on.
            string path = Path.Combine(folder, "scan" + Directory.GetFiles(folder).Length + ".tzf");
            // Each "; " becomes a line break, so every key sits on its own line, while the rest of
            // a value, spaces included, stays on that line.
            File.WriteAllText(path, text.Replace("; ", "\n"));
            return path;
        }

        public void Dispose()
        {
            // Recursive delete removes every scan the test wrote along with the folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OpensAndClosesAScanAndThrowsOnAMissingFile()
        {
            var importer = new TZFImporter(WriteScan("rows 3"));
            Assert.Equal(3, importer.RowCount);
            importer.Dispose();
            // A second Dispose must not throw.
            importer.Dispose();

            // Assert.Throws matches the exact type, so the constructor must raise Exception itself
            // and not a subclass.
            Assert.Throws<Exception>(() => new TZFImporter(Path.Combine(folder, "none.tzf")));
        }

        [Fact]
        public void ReadsTheGridCounts()
        {
            using var importer = new TZFImporter(WriteScan("rows 40; columns 30; points 1100; patch_rows 4; patch_columns 3"));
            Assert.Equal(new long[] { 40, 30, 1100, 4, 3 },
                new[] { importer.RowCount, importer.ColumnCount, importer.PointCount, importer.PatchRowCount, importer.PatchColumnCount });
        }

        [Fact]
        public void BuildsTheIntensityImageRowAfterRowWithOneColumnAScanLine()
        {
            using var importer = new TZFImporter(WriteScan("rows 3; columns 2; intensity 0 0.5 1 0.25 0.75 0.125"));
            // The values are read one column at a time, as scan lines of three rows, and each is
            // scaled by 255 and truncated. Column 0 (0, 0.5, 1) gives 0, 127, 255, and column 1
            // (0.25, 0.75, 0.125) gives 63, 191, 31. The image is stored row by row, giving 0, 63
            // / 127, 191 / 255, 31.
            Assert.Equal(new byte[] { 0, 63, 127, 191, 255, 31 }, importer.Intensity);
        }

        [Fact]
        public void ReadsThePreviewsAndKeepsTheSizesOfTheLastOneLoaded()
        {
            // Each preview line gives width, height and channel count before its bytes. The shared
            // PreviewWidth and PreviewHeight change from 2 x 1 to 1 x 2 once the color preview is
            // read.
            using var importer = new TZFImporter(WriteScan("preview_intensity 2 1 1 10 20; preview_color 1 2 3 1 2 3 4 5 6"));
            Assert.Equal(new byte[] { 10, 20 }, importer.IntensityPreview);
            Assert.Equal((2, 1), (importer.PreviewWidth, importer.PreviewHeight));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, importer.ColorPreview);
            Assert.Equal((1, 2), (importer.PreviewWidth, importer.PreviewHeight));
        }

        [Fact]
        public void ReadsTheThumbnail()
        {
            // Width 2, height 2 and one channel give four bytes.
            using var importer = new TZFImporter(WriteScan("thumbnail 2 2 1 9 8 7 6"));
            Assert.Equal(new byte[] { 9, 8, 7, 6 }, importer.Thumbnail);
            Assert.Equal((2, 2), (importer.ThumbnailWidth, importer.ThumbnailHeight));
        }

        [Fact]
        public void ReadsTheFlagsOfAnOpenScan()
        {
            // A value of 1 reads as true and 0 as false, in the order the keys are listed.
            using var importer = new TZFImporter(WriteScan("color 1; color_mapping 0; locked 1; speckle 0; reprojected 1; full_scan 0"));
            Assert.Equal(new[] { true, false, true, false, true, false },
                new[] { importer.HasColor, importer.IsColorAvailableForMapping, importer.IsLocked, importer.NeedFiltering, importer.HasBeenReprojected, importer.IsFullScan });
        }

        [Fact]
        public void MapsTiltCodesToTheirNamesAndOtherCodesToUnknown()
        {
            var expected = new[] {
                TZFImporter.eTiltCompensationStatus.MEASURED_APPLIED_ON_POINTS, TZFImporter.eTiltCompensationStatus.MEASURED_BUT_NOT_APPLIED,
                TZFImporter.eTiltCompensationStatus.NOT_AVAILABLE, TZFImporter.eTiltCompensationStatus.MEASURED_APPLIED_ON_FRAME,
                TZFImporter.eTiltCompensationStatus.NOT_RELIABLE_APPLIED_ON_FRAME, TZFImporter.eTiltCompensationStatus.UNKNOWN_VALUE };
            for (int code = 0; code < expected.Length; code++)
            {
                // Codes 0 to 4 map to the named statuses in the order of expected. The last case
                // writes 7 instead of 5 to check that an out-of-range code gives UNKNOWN_VALUE.
                // The open importer and the by-name query must agree on every code.
                string path = WriteScan("tilt " + (code == 5 ? 7 : code));
                using var importer = new TZFImporter(path);
                Assert.Equal(expected[code], importer.TiltCompensationStatus);
                Assert.Equal(expected[code], TZFImporter.GetTiltCompensationStatusFromFileName(path));
            }
        }

        [Fact]
        public void ReadsTheSampling()
        {
            // Exact double equality holds because every value written is exactly representable in
            // binary.
            using var importer = new TZFImporter(WriteScan("resolution_ha 0.125; resolution_va 0.25; completion 87.5; sampling_mm 6"));
            Assert.Equal(new[] { 0.125, 0.25, 87.5, 6 },
                new[] { importer.GridResolutionHA, importer.GridResolutionVA, importer.CompletionLevel, importer.SpatialDistance });
        }

        [Fact]
        public void ReadsTheScanAndParentUUIDs()
        {
            using var importer = new TZFImporter(WriteScan("uuid 0f8fad5b-d9cb-469f-a165-70867728950e; parent_uuid 7c9e6679-7425-40de-944b-e07fc1f90ae7"));
            Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), importer.UUID);
            Assert.Equal(new Guid("7c9e6679-7425-40de-944b-e07fc1f90ae7"), importer.ParentUUID);
        }

        [Fact]
        public void ReadsTheRegistrationFrame()
        {
            // The twelve numbers are taken as the X, Y and Z directions, then the origin, three
            // components each.
            using var importer = new TZFImporter(WriteScan("registration 1 2 3 4 5 6 7 8 9 10.5 -11 12"));
            var frame = importer.Registration;
            Assert.Equal(new[] { 1.0, 2, 3, 4, 5, 6, 7, 8, 9, 10.5, -11, 12 }, new[] {
                frame.XDirection.X, frame.XDirection.Y, frame.XDirection.Z, frame.YDirection.X, frame.YDirection.Y, frame.YDirection.Z,
                frame.ZDirection.X, frame.ZDirection.Y, frame.ZDirection.Z, frame.Origin.X, frame.Origin.Y, frame.Origin.Z });
        }

        [Fact]
        public void ReadsTheTextsOfAnOpenScanAndGivesEmptyForAMissingOne()
        {
            // A text value runs to the end of its line, spaces and non-ASCII letters included, and
            // a missing key reads as an empty string, not null.
            using var importer = new TZFImporter(WriteScan("instrument Scanner Ünit 7; scanning_mode Fine sweep"));
            Assert.Equal("Scanner Ünit 7", importer.InstrumentName);
            Assert.Equal("Fine sweep", importer.ScanningMode);
            Assert.Equal("", importer.ColorizationMode);
        }

        [Fact]
        public void AnswersQueriesByFileName()
        {
            string path = WriteScan("patch_rows 5; patch_columns 6; locked 1; speckle 1; reprojected 0; color_mapping 1; color 1; "
                + "scanning_mode Fast; colorization_mode Natural; instrument Scanner 9");
            // The tuple lists the column count first, so 6 comes from patch_columns and 5 from
            // patch_rows.
            Assert.Equal((6, 5), (TZFImporter.PatchColumnFromFilename(path), TZFImporter.PatchRowFromFilename(path)));
            // Both filtering queries read true from speckle 1, and reprojected 0 is the only false
            // value.
            Assert.Equal(new[] { true, true, true, false, true, true }, new[] {
                TZFImporter.Has3DLockFromFilename(path), TZFImporter.NeedsSpeckleFilteringFromFilename(path), TZFImporter.NeedFilteringFromFilename(path),
                TZFImporter.HasBeenReprojectedFromFilename(path), TZFImporter.IsColorAvailableForMappingFromFileName(path), TZFImporter.HasColorFromFilename(path) });
            Assert.Equal(new[] { "Fast", "Natural", "Scanner 9" }, new[] {
                TZFImporter.ScanningModeFromFilename(path), TZFImporter.ColorizationModeFromFilename(path), TZFImporter.InstrumentNameFromFilename(path) });
        }

        [Fact]
        public void ParsesTheScanDateTimeOrGivesNull()
        {
            // Only the full compact form with seconds parses. A value missing its seconds gives
            // null, as does a file without a datetime key.
            Assert.Equal(new DateTime(2026, 12, 13, 10, 15, 0), TZFImporter.ScanDateTime(WriteScan("datetime 20261213T101500")));
            Assert.Null(TZFImporter.ScanDateTime(WriteScan("datetime 20261213T1015")));
            Assert.Null(TZFImporter.ScanDateTime(WriteScan("rows 1")));
        }
    }
}
