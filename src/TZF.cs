/*
 * Defines the serializable shape of one scan's property set. ScanProperties sits at the root and
 * gathers nested value-type records for registration, scan state, grid layout, instrument, tilt,
 * timing and identification, plus a string dictionary of component info. Every type is marked
 * [DataContract] and each of its fields [DataMember], so the .NET data contract serializers and
 * Newtonsoft.Json, which honours these attributes, read and write the same fields under their
 * declared names. Status and mode enums carry StringEnumConverter so Newtonsoft writes them as
 * member names rather than numbers. No logic runs here; the types only hold values.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TZF.Net
{
    /// <summary>
    /// XYZ is a class, so structs that hold it, such as Frame and RegistrationInformation, store a
    /// reference. A default struct has these fields null, and copying the struct shares the same
    /// XYZ objects rather than duplicating them.
    /// </summary>
    [DataContract]
    public class XYZ
    {
        [DataMember]
        public double X;
        [DataMember]
        public double Y;
        [DataMember]
        public double Z;
        /// <summary>
        /// The parameterless constructor yields the point (0, 0, 0), the same values the fields
        /// would hold without the assignments.
        /// </summary>
        public XYZ()
        {
            X = 0;
            Y = 0;
            Z = 0;
        }
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    [DataContract]
    public struct Angles
    {
        [DataMember]
        public float HA;
        [DataMember]
        public float VA;
    }

    // Scan properties
    public enum eComponentType
    {
        /// <summary>
        /// Each member has an explicit value, so its number stays fixed even if members are
        /// reordered. This enum has no StringEnumConverter, so Newtonsoft writes it as its number.
        /// </summary>
        UnkownComponent = 0,
        Distance = 1,
        VerticalAngle = 2,
        HorizontalAngle = 3,
        Luminance8 = 4,
        Luminance16 = 5,
        RGB = 6,
        TiltComponent = 7,
        TimestampComponent = 8,
        XYZComponent = 9,
        SphericalComponent = 10,
        LuminanceFloatComponent = 11,
        RGBFloatComponent = 12,
        HPointComponent = 13,
        XYZCoord = 14,
        XYZRGB = 15,
        XYZLum = 16,
        XYZNormal = 17,
        Classification = 18,
        Segmentation = 19,
        LastComponent = 20
    };

    [DataContract]
    public struct Frame
    {
        [DataMember]
        public XYZ XDirection;
        [DataMember]
        public XYZ YDirection;
        [DataMember]
        public XYZ ZDirection;
    };

    [DataContract]
    public struct GridInfo
    {
        [DataMember]
        public int Height;
        [DataMember]
        public int Width;
        [DataMember]
        public Angles TopLeft;
        [DataMember]
        public Angles Step;
    };

    [DataContract]
    public struct GridTopology
    {
        [DataMember]
        public GridInfo GridDimension;
        [DataMember]
        public int PreviewWidth;
        [DataMember]
        public int PreviewHeight;
        [DataMember]
        public int PatchWidth;
        [DataMember]
        public int PatchHeight;
        [DataMember]
        public float FullToPreviewXRatio;
        [DataMember]
        public float FullToPreviewYRatio;
    };

    [DataContract]
    public struct Identification
    {
        [DataMember]
        public string ParentId;
        [DataMember]
        public string Scan;
        [DataMember]
        public List<string> HDRQuality;
        [DataMember]
        public List<string> ExtendedRange;
        [DataMember]
        public List<string> HighQuality;
    };

    [DataContract]
    public struct InstrumentInfo
    {
        [DataMember]
        public string FirmwareVersion;
        [DataMember]
        public string InstrumentName;
        [DataMember]
        public string OperatorName;
        [DataMember]
        public string Serial;
    };

    [DataContract]
    public struct sTemperatureStatus
    {
        /// <summary>
        /// The converter makes Newtonsoft write the enum by name, for example
        /// {"TemperatureStatus":"NotAvailable"} rather than {"TemperatureStatus":1}.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public eTemperatureStatus TemperatureStatus;
    };

    [DataContract]
    public struct sTimeStatus
    {
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public eTimeStatus TimeStatus;
    };

    /// <summary>
    /// The members have no explicit values, so they are numbered from 0 in declaration order:
    /// Available is 0 and NotAvailable is 1.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum eTemperatureStatus
    {
        Available,
        NotAvailable
    };

    [JsonConverter(typeof(StringEnumConverter))]
    public enum eTimeStatus
    {
        Available,
        NotAvailable
    };

    [DataContract]
    public struct QuantificationInfo
    {
        [DataMember]
        public double Distance;
        [DataMember]
        public double HA;
        [DataMember]
        public double VA;
    };

    [DataContract]
    public struct RegistrationInformation
    {
        [DataMember]
        public Frame Frame3D;
        [DataMember]
        public XYZ Origin;
    };

    [JsonConverter(typeof(StringEnumConverter))]
    public enum eScanFrameType
    {
        FullScan,
        SectorScan,
        RectangularFrame,
        PolygonalFrame,
        Panorama
    };

    [DataContract]
    public struct ScanStateInfo
    {
        [DataMember]
        public ulong PointCount;
        [DataMember]
        public bool NeedSpeckleCorrection;
        [DataMember]
        public float SpatialSamplingDistance;
        [DataMember]
        public bool Is3DLocked;
        [DataMember]
        public bool HasBeenProjected;
        /// <summary>
        /// This field attribute repeats the converter already on eScanFrameType; either one alone
        /// makes Newtonsoft write a name such as "SectorScan".
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public eScanFrameType ScanFrame;
        [DataMember]
        public float CompletionLevel;
        [DataMember]
        public int PPM;
        /// <summary>
        /// ScanTemperatureInfo is a value type, so the start and end readings are always present
        /// and serialized. They stay 0 unless set, whatever the status says.
        /// </summary>
        [DataMember]
        public ScanTemperatureInfo Temperature;
    };

    [DataContract]
    public struct ScanTemperature
    {
        [DataMember]
        public float ScanTemperatureStart;
        [DataMember]
        public float ScanTemperatureEnd;
    }

    [DataContract]
    public struct ScanTemperatureInfo
    {
        [DataMember]
        public sTemperatureStatus TemperatureStatus;
        [DataMember]
        public ScanTemperature ScanTemperature;
    }

    [DataContract]
    public struct ScanTime
    {
        /// <summary>
        /// Start and end times are plain strings; nothing here parses them or checks their format.
        /// </summary>
        [DataMember]
        public string ScanTimeStart;
        [DataMember]
        public string ScanTimeEnd;
    }

    [DataContract]
    public struct ScanTimeInfo
    {
        [DataMember]
        public sTimeStatus TimeStatus;
        [DataMember]
        public ScanTime ScanTime;
    }

    [DataContract]
    public struct TextZone
    {
        [DataMember]
        public string ScanningMode;
        [DataMember]
        public string ColorizationMode;
        /// <summary>
        /// List&lt;string&gt; is a reference type, so a default TextZone has null Messages and
        /// Warnings, not empty lists.
        /// </summary>
        [DataMember]
        public List<string> Messages;
        [DataMember]
        public List<string> Warnings;
    };

    [DataContract]
    public struct TiltAngles
    {
        [DataMember]
        public double TiltAnglesSighting;
        /// <summary>
        /// DataMember sets no Name, so the field name, spelled as written, is the serialized key.
        /// </summary>
        [DataMember]
        public double TiltAnglesrunnion;
    };

    /// <summary>
    /// With implicit numbering, MeasuredAppliedOnPoints is 0, NotAvailable is 2 and
    /// NotReliableAppliedOnFrame is 4. Inserting a member would shift these values for any
    /// serializer that writes numbers.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum eTiltCompensationStatus
    {
        MeasuredAppliedOnPoints,
        MeasuredButNotApplied,
        NotAvailable,
        MeasuredAppliedOnFrame,
        NotReliableAppliedOnFrame
    };

    [DataContract]
    public struct TiltInfo
    {
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public eTiltCompensationStatus TiltCompensation;
        [DataMember]
        public TiltAngles TiltAngle;
    }

    [DataContract]
    public struct UUID
    {
        [DataMember]
        public string Scan;
    };

    [DataContract]
    public struct Versioning
    {
        [DataMember]
        public UInt64 WriterVersion;
    }

    /// <summary>
    /// The struct members of ScanProperties can never be null. ComponentInfo, the lists inside
    /// Identification and TextZone, and the XYZ references inside RegistrationInformation stay null
    /// until they are assigned or deserialized.
    /// </summary>
    [DataContract]
    public class ScanProperties
    {
        [DataMember]
        public RegistrationInformation RegistrationInformation;
        [DataMember]
        public ScanStateInfo ScanStateInfo;
        [DataMember]
        public QuantificationInfo QuantificationInfo;
        [DataMember]
        public GridTopology GridTopology;
        [DataMember]
        public InstrumentInfo InstrumentInfo;
        [DataMember]
        public TextZone TextZone;
        [DataMember]
        public Versioning Versioning;
        [DataMember]
        public TiltInfo TiltInfo;
        [DataMember]
        public ScanTimeInfo ScanTimeInfo;
        [DataMember]
        public Identification Identification;
        /// <summary>
        /// Keys and values are free strings; nothing here ties them to eComponentType or checks
        /// them for duplicates beyond what Dictionary itself enforces.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ComponentInfo;
    }
}
