/*
 * Rotation settings are stored as data-contract fields, most paired with a default constant, and
 * are copied through Clone; two enums list dialog placements and save-message modes.
 */
using System;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace WinImage
{
    // general rotate options
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/WinImage")]
    internal class CStgsRotate
    {
        [DataMember]
        internal Double Angle;
        internal const ERotBg EBgDef = ERotBg.White;
        [DataMember]
        internal ERotBg EBg;
        internal const int BgRgbDef = 0xFFFFFF;
        /// <summary>
        /// DataContractSerializer does not run field initializers, so members missing from stored
        /// data come back as zero values.
        /// </summary>
        [DataMember]
        internal int BgRgb = BgRgbDef;
        internal const bool Scale360Def = false;
        [DataMember]
        internal bool Scale360;

        internal const EWheel WheelDef = EWheel.Medium;
        [DataMember]
        internal EWheel Wheel = WheelDef;
        [DataMember]
        internal bool WheelPolar;
        [DataMember]
        internal Point Loc = new Point(double.NaN, 0);
        [DataMember]
        internal double Width;

        /// <summary>
        /// Every field is a value type, so the shallow copy shares no state with the original.
        /// </summary>
        internal CStgsRotate Clone() { return (CStgsRotate)MemberwiseClone(); }
    }

    // dialog locations
    internal enum EDlgLoc {
        PrevE,
        PrevC,
          Circuit,
          Top, Bottom, Left, Right, Center, CenterW,
        /// <summary>
        /// Default aliases Circuit, so both equal 2.
        /// </summary>
        Default = Circuit
    }

    // save message if exists
    public enum EShowSaveMsg {
        None,
        IfExists,
        Show
    }
}
