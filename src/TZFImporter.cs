/*
 * Wraps a native scan-file library through P/Invoke so a scan's grid size, point count, color,
 * tilt, registration frame, identifiers and images can be read as .NET properties. The constructor
 * opens the file and keeps the native handle in tzf, and most instance properties make a fresh
 * native call with that handle on every read. The static ...FromFilename methods query a path
 * directly, with no instance or handle. Images are fetched lazily on first access: a native call
 * invokes a callback that copies the pixel buffer into a managed array, and that array is cached
 * in a field. Dispose or the finalizer closes the handle once and then zeroes it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;


namespace TZF.Net
{
    public class TZFImporter : IDisposable
    {
        /// <summary>
        /// Codes 0 to 4 are the only ones GetTiltCompensationValue maps to named members; any other
        /// native code becomes UNKNOWN_VALUE.
        /// </summary>
        private const long TZF_TILT_MEASURED_APPLIED_ON_POINTS = 0; ///< Possible tilt compensation status value
        private const long TZF_TILT_MEASURED_BUT_NOT_APPLIED = 1; ///< Possible tilt compensation status value
        private const long TZF_TILT_NOT_AVAILABLE = 2;            ///< Possible tilt compensation status value
        private const long TZF_TILT_MEASURED_APPLIED_ON_FRAME = 3;///< Possible tilt compensation status value
        private const long TZF_TILT_NOT_RELIABLE_APPLIED_ON_FRAME = 4;              ///< Possible tilt compensation status value


        /// <summary>
        /// Each named member takes the same integer as its constant, so casting a member back to
        /// long gives the native code. UNKNOWN_VALUE is implicitly 5, one past the last constant.
        /// </summary>
        public enum eTiltCompensationStatus
        {
            MEASURED_APPLIED_ON_POINTS = (int)TZF_TILT_MEASURED_APPLIED_ON_POINTS,
            MEASURED_BUT_NOT_APPLIED = (int)TZF_TILT_MEASURED_BUT_NOT_APPLIED,
            NOT_AVAILABLE = (int)TZF_TILT_NOT_AVAILABLE,
            MEASURED_APPLIED_ON_FRAME = (int)TZF_TILT_MEASURED_APPLIED_ON_FRAME,
            NOT_RELIABLE_APPLIED_ON_FRAME = (int)TZF_TILT_NOT_RELIABLE_APPLIED_ON_FRAME,
            UNKNOWN_VALUE
        };
        
        /// <summary>
        /// Maps the code through explicit cases rather than a cast, so a code outside 0 to 4 (for
        /// example 7 or -1) becomes UNKNOWN_VALUE instead of an undefined enum value. Both the
        /// instance property and the file-name query use this mapping.
        /// </summary>
        private static eTiltCompensationStatus GetTiltCompensationValue(long aStatus)
        {
            switch (aStatus)
            {
                case TZF_TILT_MEASURED_APPLIED_ON_POINTS:
                    return eTiltCompensationStatus.MEASURED_APPLIED_ON_POINTS;
                case TZF_TILT_MEASURED_BUT_NOT_APPLIED:
                    return eTiltCompensationStatus.MEASURED_BUT_NOT_APPLIED;
                case TZF_TILT_NOT_AVAILABLE:
                    return eTiltCompensationStatus.NOT_AVAILABLE;
                case TZF_TILT_MEASURED_APPLIED_ON_FRAME:
                    return eTiltCompensationStatus.MEASURED_APPLIED_ON_FRAME;
                case TZF_TILT_NOT_RELIABLE_APPLIED_ON_FRAME:
                    return eTiltCompensationStatus.NOT_RELIABLE_APPLIED_ON_FRAME;
                default:
                    return eTiltCompensationStatus.UNKNOWN_VALUE; // Return a default value for unknown cases
            }
        }

        // change the DLL name/version (e.g. "TZF_API-17.0-vs2015-x64.dll") to corresponding API version
        private const string TZF_API_DLL = "TZF_API_x64.dll";
        /// <summary>
        /// Holds the extended entry points, including the open call the constructor uses and every
        /// FromFileName query. DllImport resolves a library on the first call into it, so a missing
        /// library surfaces only when a method that uses it runs.
        /// </summary>
        private const string TZF_API_EXT_DLL = "TZF_API-ext_x64.dll";

        // create a custom structure for importing into .NET
        [StructLayout(LayoutKind.Sequential)]
        private struct TZF_HANDLER
        {
            /// <summary>
            /// A zero value means no open file. The same struct type is returned by the open calls
            /// and passed to every handle-based import.
            /// </summary>
            public IntPtr handle;
        }

        // handle to the file which will be returned by the API once the file is opened
        private TZF_HANDLER tzf;

        /// <summary>
        /// Lazily filled caches where null means not yet fetched. intensityImage holds one byte per
        /// grid cell, and the previews and thumbnail hold Width*Height*pixelWidth bytes copied from
        /// native buffers.
        /// </summary>
        private byte[] intensityImage;
        private byte[] intensityPreview;
        private byte[] colorPreview;
        /// <summary>
        /// Written by whichever preview callback ran last, because the intensity and color previews
        /// share these two fields.
        /// </summary>
        private int mPreviewWidth;
        private int mPreviewHeight;
        private byte[] thumbnail;
        /// <summary>
        /// Set together with thumbnail by GetThumbnailPreview, so they hold real values only after
        /// the thumbnail has been fetched.
        /// </summary>
        private int thumbnailWidth;
        private int thumbnailHeight;

        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern TZF_HANDLER TZF_OpenFile(string filename, IntPtr tzfkey);
        
        /// <summary>
        /// Called only from Dispose(bool), which zeroes the handle afterward so the file is not
        /// closed twice.
        /// </summary>
        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void TZF_CloseFile(TZF_HANDLER handle);

        /// <summary>
        /// RowCount and ColumnCount forward to these grid dimensions, and InitIntensityImage sizes
        /// its buffer from their product.
        /// </summary>
        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetScanRowCount(TZF_HANDLER handle);

        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetScanColumnCount(TZF_HANDLER handle);

        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetValidPointCount(TZF_HANDLER handle);

        /// <summary>
        /// The callback receives a pointer to native floats, the point count and the line index
        /// that was passed in. GetIntensityLine copies the values out during the callback.
        /// </summary>
        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe long TZF_GetIntensity(TZF_HANDLER handler, long ScanLineIndex, TZF_GetIntensityCallbackDelegate cb, IntPtr UserOption);
        /// <summary>
        /// Managed signature for the per-line callback; each call site converts a method group to
        /// this delegate type.
        /// </summary>
        private unsafe delegate void TZF_GetIntensityCallbackDelegate(float* IntensityPtr, long PointCount, long ScanLineIndex, IntPtr UserOption);

        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_ScanContainsColorInformation(TZF_HANDLER handler);

        /// <summary>
        /// The Registration property passes a pinned 12-double array here and reads it back.
        /// </summary>
        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetRegistrationInformation(TZF_HANDLER handler, IntPtr registration);

        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetTiltCompensationStatus(TZF_HANDLER handler);

        /// <summary>
        /// The callers treat a zero result as success and any other result as failure, and on
        /// failure they return an empty string instead of the UTF-8 buffer.
        /// </summary>
        [DllImport(TZF_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetInstrumentName(TZF_HANDLER handler, [MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder OutString);


        /// <summary>
        /// Takes a UTF-16 path, so no handle is needed. Its result goes through the same enum
        /// mapping as the instance status.
        /// </summary>
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetTiltCompensationStatusFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path);


        /// <summary>
        /// Both preview calls report the image through the callback as a byte pointer, width,
        /// height and bytes per pixel.
        /// </summary>
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe long TZF_GetPreview_Intensity(TZF_HANDLER handler, TZF_GetImageCallbackDelegate cb, IntPtr UserOption);
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe long TZF_GetPreview_Color(TZF_HANDLER handler, TZF_GetImageCallbackDelegate cb, IntPtr UserOption);

        /// <summary>
        /// Shared by the previews and the thumbnail. UserOption is passed as IntPtr.Zero at every
        /// call here, and the callbacks ignore it.
        /// </summary>
        private unsafe delegate void TZF_GetImageCallbackDelegate(byte* BytePtr, long Width, long Height, long pixelWidth, IntPtr UserOption);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetPatchRowCount(TZF_HANDLER handler);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetPatchColumnCount(TZF_HANDLER handler);

        /// <summary>
        /// The constructor opens the file through this call, which takes the path as a wide string.
        /// </summary>
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern TZF_HANDLER TZF_Sudo_OpenW([MarshalAs(UnmanagedType.LPWStr)] string filename);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_Has3DLock(TZF_HANDLER handler);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_NeedsSpeckleFiltering(TZF_HANDLER handler);
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_NeedsSpeckleFilteringFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path);

        /// <summary>
        /// Declared to return a long, so SpatialDistance can only expose whole values converted to
        /// float.
        /// </summary>
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_SpatialSamplingDistanceInMM(TZF_HANDLER handler);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetThumbnail(TZF_HANDLER handler, TZF_GetImageCallbackDelegate cb, IntPtr UserOption);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_IsFullScan(TZF_HANDLER handler);

        /// <summary>
        /// The GridResolution properties discard this return code and return whatever the call
        /// wrote to the out double.
        /// </summary>
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetGridResolutionHA(TZF_HANDLER handler, [MarshalAs(UnmanagedType.R8)] out double resHA);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetGridResolutionVA(TZF_HANDLER handler, [MarshalAs(UnmanagedType.R8)] out double resVA);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetCompletionLevel(TZF_HANDLER handler, [MarshalAs(UnmanagedType.R8)] out double completionLevel);

        /// <summary>
        /// Fills a fixed 64-element UUID buffer. UUID and ParentUUID use its first 36 characters,
        /// which is the length of a hyphenated GUID string (8-4-4-4-12 hex digits plus four
        /// hyphens).
        /// </summary>
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetUUID(TZF_HANDLER handler, [MarshalAs(UnmanagedType.Struct)] out TZFUUID uuid);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetParentUUID(TZF_HANDLER handler, [MarshalAs(UnmanagedType.Struct)] out TZFUUID uuid);
        
        /// <summary>
        /// ByValArray with a U1 subtype maps each of the 64 native bytes to one char, so the
        /// managed array always has 64 elements.
        /// </summary>
        public struct TZFUUID
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64, ArraySubType = UnmanagedType.U1)]
            public char[] str;
        }
        
        /// <summary>
        /// Fills IsoDateTime as a wide string. ScanDateTime gives it a 255-character buffer and
        /// parses only the first 15 characters.
        /// </summary>
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_ScanDateTime([MarshalAs(UnmanagedType.LPWStr)] string Path, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder IsoDateTime);

        /// <summary>
        /// Makes the same native call as NeedsSpeckleFilteringFromFilename below.
        /// </summary>
        public static bool NeedFilteringFromFilename(string fileName)
        {
            return TZF_NeedsSpeckleFilteringFromFileName(fileName);
        }
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_HasBeenReprojected(TZF_HANDLER handler);
        /// <summary>
        /// Queries the open handle, while the static form below reads from a path without opening
        /// an instance.
        /// </summary>
        public bool HasBeenReprojected { get { return TZF_HasBeenReprojected(tzf); } }

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_HasBeenReprojectedFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path);

        public static bool HasBeenReprojectedFromFilename(string fileName)
        {
            return TZF_HasBeenReprojectedFromFileName(fileName);
        }

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_IsColorAvailableForMapping(TZF_HANDLER handler);

        public bool IsColorAvailableForMapping { get { return TZF_IsColorAvailableForMapping(tzf); } }

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_IsColorAvailableForMappingFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path);

        public static bool IsColorAvailableForMappingFromFileName(string fileName)
        {
            return TZF_IsColorAvailableForMappingFromFileName(fileName);
        }

        // Function to get the TZF_PatchColumnCount() value from a given filename
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetPatchColumnCountFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path);
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TZF_ScanContainsColorInformationFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path);
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetPatchRowCountFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path);
        /// <summary>
        /// Unlike the instance lock query, this returns a long, and Has3DLockFromFilename turns it
        /// into a bool by comparing it with zero.
        /// </summary>
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_Has3DLockFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path);
        
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetScanningModeFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path, [MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder OutString);
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetColorizationModeFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path, [MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder OutString);
        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetInstrumentNameFromFileName([MarshalAs(UnmanagedType.LPWStr)] string Path, [MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder OutString);

        /// <summary>
        /// The native count is returned unchanged, with no status check.
        /// </summary>
        public static long PatchColumnFromFilename(string aFilename)
        {
            return TZF_GetPatchColumnCountFromFileName(aFilename);
        }

        public static long PatchRowFromFilename(string aFilename)
        {
            return TZF_GetPatchRowCountFromFileName(aFilename);
        }

        public static bool Has3DLockFromFilename(string aFilename)
        {
            return TZF_Has3DLockFromFileName(aFilename)!=0;
        }

        public static bool NeedsSpeckleFilteringFromFilename(string aFilename)
        {
            return TZF_NeedsSpeckleFilteringFromFileName(aFilename);
        }

        /// <summary>
        /// Allocates a 512-character buffer for the UTF-8 result. A nonzero status yields an empty
        /// string rather than an exception.
        /// </summary>
        public static string ScanningModeFromFilename(string aFilename)
        {
            StringBuilder myString = new StringBuilder(512);
            if (TZF_GetScanningModeFromFileName(aFilename, myString) != 0)
                return "";
            else
                return myString.ToString();
        }
        
        /// <summary>
        /// Uses the same buffer size and error convention as ScanningModeFromFilename.
        /// </summary>
        public static string ColorizationModeFromFilename(string aFilename)
        {
            StringBuilder myString = new StringBuilder(512);
            if (TZF_GetColorizationModeFromFileName(aFilename, myString) != 0)
                return "";
            else
                return myString.ToString();
        }

        /// <summary>
        /// Uses the same buffer size and error convention as ScanningModeFromFilename.
        /// </summary>
        public static string InstrumentNameFromFilename(string aFilename)
        {
            StringBuilder myString = new StringBuilder(512);
            if (TZF_GetInstrumentNameFromFileName(aFilename, myString) != 0)
                return "";
            else
                return myString.ToString();
        }


        /// <summary>
        /// Returns the scan time parsed from a compact ISO-8601 string, or null. The 15 characters
        /// parsed are 8 date digits, the letter T and 6 time digits, so any fraction or zone suffix
        /// after them is dropped. ParseExact without styles gives a DateTime whose Kind is
        /// Unspecified.
        /// </summary>
        public static DateTime? ScanDateTime(string fileName)
        {
            StringBuilder IsoDateTime = new StringBuilder(255);
            // Each of these ends in null: a nonzero status, an empty buffer, a string shorter than
            // 15 characters (Substring throws), or text that does not match the format.
            try
            {
                int lStatus = (int)TZF_ScanDateTime(fileName, IsoDateTime);
                if ( lStatus == 0 )
                {
                    if (IsoDateTime.Length > 0)
                    {
                        return System.DateTime.ParseExact(IsoDateTime.ToString().Substring(0, 15), "yyyyMMddTHHmmss", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is annotated with the raw string but not rethrown, so control
                // falls through to return null.
                e.Data.Add("info1", ".Date to parse is " + IsoDateTime.ToString());
            }
            return null;
        }

        /// <summary>
        /// Reads from the open handle on every access; nothing is cached.
        /// </summary>
        public string InstrumentName {
            get {
                StringBuilder myString = new StringBuilder(512);
                if (TZF_GetInstrumentName(tzf, myString) != 0)
                    return "";
                else
                    return myString.ToString();
            }
        }

        public string ScanningMode
        {
            get
            {
                StringBuilder myString = new StringBuilder(512);
                if (TZF_GetScanningMode(tzf, myString) != 0)
                    return "";
                else
                    return myString.ToString();
            }
        }

        public string ColorizationMode
        {
            get
            {
                StringBuilder myString = new StringBuilder(512);
                if (TZF_GetColorizationMode(tzf, myString) != 0)
                    return "";
                else
                    return myString.ToString();
            }
        }

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetScanningMode(TZF_HANDLER handler, [MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder OutString);

        [DllImport(TZF_API_EXT_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern long TZF_GetColorizationMode(TZF_HANDLER handler, [MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder OutString);

        /// <summary>
        /// A zero handle throws before the object is usable, so every constructed instance starts
        /// with a nonzero handle.
        /// </summary>
        public TZFImporter(string TZF_Path)
        {
            tzf = TZF_Sudo_OpenW(TZF_Path);

            // check that the file was succesfully opened
            if (tzf.handle == IntPtr.Zero)
            {
                throw new Exception();
            }
        }
        /// <summary>
        /// The first access triggers the native fetch. If the callback never runs, thumbnail stays
        /// null and each later access tries again.
        /// </summary>
        public byte[] Thumbnail
        {
            get
            {
                if (thumbnail == null)
                {
                    InitThumbnail();
                }
                return thumbnail;
            }
        }
        /// <summary>
        /// The method group becomes a new delegate that is passed straight to native code. The
        /// status returned by TZF_GetThumbnail is not checked.
        /// </summary>
        private void InitThumbnail()
        {
            unsafe
            {
                TZF_GetThumbnail(tzf, GetThumbnailPreview, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Cached grid with one byte per cell, built on first access by reading every scan line.
        /// </summary>
        public byte[] Intensity
        {
            get
            {
                if (intensityImage == null)
                {
                    InitIntensityImage();
                }
                return intensityImage;
            }
        }

        public byte[] IntensityPreview
        {
            get
            {
                if (intensityPreview == null)
                {
                    InitIntensityPreview();
                }
                return intensityPreview;
            }
        }
        private void InitIntensityPreview()
        {
            unsafe
            {
                TZF_GetPreview_Intensity(tzf, GetIntensityPreview, IntPtr.Zero);
            }
        }
        /// <summary>
        /// Fetching this preview overwrites mPreviewWidth and mPreviewHeight with the color image's
        /// size.
        /// </summary>
        public byte[] ColorPreview
        {
            get
            {
                if (colorPreview == null)
                {
                    InitColorPreview();
                }
                return colorPreview;
            }
        }

        private void InitColorPreview()
        {
            unsafe
            {
                TZF_GetPreview_Color(tzf, GetColorPreview, IntPtr.Zero);
            }
        }
        /// <summary>
        /// Triggers the intensity preview fetch if it has not happened yet, and that fetch sets the
        /// shared size. A later ColorPreview fetch replaces the size with the color image's.
        /// </summary>
        public int PreviewWidth
        {
            get
            {
                if (intensityPreview == null)
                {
                    InitIntensityPreview();
                }
                return mPreviewWidth;
            }
        }
        public int ThumbnailWidth
        {
            get
            {
                if (thumbnail == null)
                {
                    InitThumbnail();
                }
                return thumbnailWidth;
            }
        }
        public int ThumbnailHeight
        {
            get
            {
                if (thumbnail == null)
                {
                    InitThumbnail();
                }
                return thumbnailHeight;
            }
        }
        public int PreviewHeight
        {
            get
            {
                if (intensityPreview == null)
                {
                    InitIntensityPreview();
                }
                return mPreviewHeight;
            }
        }
        /// <summary>
        /// Callback for TZF_GetPreview_Intensity. It records the size, then copies the native
        /// buffer byte by byte into a new array in the same order. For example, 320x240 with
        /// pixelWidth 3 gives 230400 bytes.
        /// </summary>
        private unsafe void GetIntensityPreview(byte* BytePtr, long Width, long Height, long pixelWidth, IntPtr UserOption)
        {
            mPreviewWidth = (int)Width;
            mPreviewHeight = (int)Height;
            long TotalSize = Width * Height * pixelWidth;
            intensityPreview = new byte[TotalSize];
            for (int i = 0; i < TotalSize; i++)
            {
                intensityPreview[i] = BytePtr[i];
            }
        }
        /// <summary>
        /// Performs the same copy as the preview callbacks, but sets the thumbnail array and its
        /// own size fields.
        /// </summary>
        private unsafe void GetThumbnailPreview(byte* BytePtr, long Width, long Height, long pixelWidth, IntPtr UserOption)
        {
            thumbnailWidth = (int)Width;
            thumbnailHeight = (int)Height;
            long TotalSize = Width * Height * pixelWidth;
            thumbnail = new byte[TotalSize];
            for (int i = 0; i < TotalSize; i++)
            {
                thumbnail[i] = BytePtr[i];
            }
        }
        /// <summary>
        /// Writes the same shared size fields as GetIntensityPreview.
        /// </summary>
        private unsafe void GetColorPreview(byte* BytePtr, long Width, long Height, long pixelWidth, IntPtr UserOption)
        {
            mPreviewWidth = (int)Width;
            mPreviewHeight = (int)Height;
            long TotalSize = Width * Height * pixelWidth;
            colorPreview = new byte[TotalSize];
            for (int i = 0; i < TotalSize; i++)
            {
                colorPreview[i] = BytePtr[i];
            }
        }
        /// <summary>
        /// The buffer of RowCount*ColumnCount bytes is allocated first because the callback writes
        /// into it. The loop then requests one scan line per column index, and each native call
        /// fills that column through GetIntensityLine. RowCount and ColumnCount each call the
        /// native library, and ColumnCount is called again on every loop test.
        /// </summary>
        private void InitIntensityImage()
        {
            unsafe
            {
                intensityImage = new byte[RowCount * ColumnCount];
                for (int ScanLineIndex = 0; ScanLineIndex < ColumnCount; ScanLineIndex++)
                    TZF_GetIntensity(tzf, ScanLineIndex, GetIntensityLine, IntPtr.Zero);
            }
        }

        private unsafe void GetIntensityLine(float* IntensityPtr, long LinePointCount, long ScanLineIndex, IntPtr UserOption)
        {
            for (int i = 0; i < LinePointCount; i++)
            {
                intensityImage[i * ColumnCount + ScanLineIndex] = (byte)(255*IntensityPtr[i]);
            }
        }

        /// <summary>
        /// Each of these properties calls the native library every time it is read.
        /// </summary>
        public long PointCount
        {
            get { return TZF_GetValidPointCount(tzf); }
        }

        public long RowCount
        {
            get { return TZF_GetScanRowCount(tzf); }
        }

        public long ColumnCount
        {
            get { return TZF_GetScanColumnCount(tzf); }
        }

        public long PatchRowCount
        {
            get { return TZF_GetPatchRowCount(tzf); }
        }

        public bool HasColor
        {
            get { return TZF_ScanContainsColorInformation(tzf); }
        }

        public bool IsLocked
        {
            get { return TZF_Has3DLock(tzf); }
        }

        public bool NeedFiltering
        {
            get { return TZF_NeedsSpeckleFiltering(tzf); }
        }

        public eTiltCompensationStatus TiltCompensationStatus
        {
            get { return GetTiltCompensationValue(TZF_GetTiltCompensationStatus(tzf)); }
        }

        public static eTiltCompensationStatus GetTiltCompensationStatusFromFileName(string fileName)
        {
            return GetTiltCompensationValue(TZF_GetTiltCompensationStatusFromFileName(fileName));
        }

        public static bool HasColorFromFilename(string fileName)
        {
            return TZF_ScanContainsColorInformationFromFileName(fileName);
        }

        public bool IsFullScan { get { return TZF_IsFullScan(tzf); } }
        /// <summary>
        /// The return codes are discarded, and each property returns whatever the native call wrote
        /// to the out value.
        /// </summary>
        public double GridResolutionVA { get { TZF_GetGridResolutionVA(tzf, out double resVA); return resVA; } }
        public double GridResolutionHA { get { TZF_GetGridResolutionHA(tzf, out double resHA); return resHA; } }
        public double CompletionLevel { get { TZF_GetCompletionLevel(tzf, out double completionLevel); return completionLevel; } }
        /// <summary>
        /// Builds the Guid from the first 36 chars of the buffer. If those chars are not in a
        /// format Guid accepts, the Guid constructor throws FormatException.
        /// </summary>
        public Guid UUID { get { TZF_GetUUID(tzf, out TZFUUID uuid); return new Guid( new string(uuid.str, 0, 36)); } }
        public Guid ParentUUID { get { TZF_GetParentUUID(tzf, out TZFUUID uuid); return new Guid(new string(uuid.str, 0, 36)); } }

        /// <summary>
        /// The native long is implicitly converted to float, so very large values can lose
        /// precision.
        /// </summary>
        public float SpatialDistance
        {
            get
            {
                return TZF_SpatialSamplingDistanceInMM(tzf);
            }
        }
        public long PatchColumnCount {
            get { return TZF_GetPatchColumnCount(tzf); }
        }

        /// <summary>
        /// Mutable holder for a 3D vector or point; the parameterless constructor gives the zero
        /// vector.
        /// </summary>
        public class XYZ {
            public double X, Y, Z;
            public XYZ() {
                X = 0; Y = 0; Z = 0;
            }
            public XYZ( double x, double y, double z ) {
                X = x; Y = y; Z = z;
            }
        }

        /// <summary>
        /// Each member is an XYZ reference, so a default Frame has all four set to null.
        /// </summary>
        public struct Frame {
            public XYZ XDirection;
            public XYZ YDirection;
            public XYZ ZDirection;
            public XYZ Origin;
        }

        /// <summary>
        /// Reads the array in groups of three: elements 0 to 2 are the X axis, 3 to 5 the Y axis, 6
        /// to 8 the Z axis and 9 to 11 the origin. The native status is ignored, so if the call
        /// writes nothing the frame is all zeros.
        /// </summary>
        public Frame Registration {
            get
            {
                unsafe
                {
                    double[] array = new double[12];
                    // fixed stops the garbage collector from moving the array while native code
                    // writes into it, and the pointer is valid only inside this statement.
                    fixed (double* ptr = array)
                        TZF_GetRegistrationInformation( tzf, (IntPtr)ptr);
                    return new Frame() { XDirection = new XYZ(array[0], array[1], array[2]), YDirection = new XYZ(array[3], array[4], array[5]), ZDirection = new XYZ(array[6], array[7], array[8]), Origin = new XYZ(array[9], array[10], array[11]) };
                }
            }
        }

        /// <summary>
        /// Shared by Dispose and the finalizer. It closes the handle only when the handle is
        /// nonzero and then zeroes it, so repeated Dispose calls and a later finalizer close the
        /// file only once.
        /// </summary>
        private void Dispose( bool disposing ) {
            if ( tzf.handle != IntPtr.Zero)
            {
                TZF_CloseFile(tzf);
                tzf.handle = IntPtr.Zero;
            }
            // Only the explicit Dispose path suppresses finalization, because on the finalizer
            // path finalization is already running.
            if ( disposing )
                GC.SuppressFinalize( this);
        }

        public void Dispose( ) {
            Dispose( true);
        }

        /// <summary>
        /// Closes the native handle if the object was never disposed.
        /// </summary>
        ~TZFImporter( ) {
            Dispose( false);
        }

    }

}
