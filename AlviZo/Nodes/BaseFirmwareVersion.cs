/*
 * Holds a firmware revision as major, minor and optional bug-fix bytes, and compares, packs and
 * formats it. The abstract base does all comparison and formatting through the abstract accessors
 * and the overridable DevType. FirmwareVersion stores the bytes. Its two subclasses supply a
 * device type: one reads it from a node on each access, the other fixes it at construction.
 * Comparisons use the transformed major, so for some device types a major offset by 100, 150 or
 * 200 compares equal to the plain one.
 */
namespace AlviZo.Nodes {
    public abstract class BaseFirmwareVersion {

        public abstract byte Major { get; }
        public abstract byte Minor { get; }
        public abstract byte? BugFix { get; }

        /// <summary>
        /// Null in the base, so no device-specific offset or zero-bug-fix formatting applies unless
        /// a subclass overrides it.
        /// </summary>
        protected virtual DEVICE_MAINTYPE? DevType => null;

        public virtual byte MajorRevTransformed {
            get {
                // Strips a device-type-specific offset from the major byte. For example, an
                // ERSC_ASIA major of 203 yields 3 and an AI_48V major of 160 yields 10. Below the
                // threshold, or for any other type, the raw major is returned.
                if (DevType == DEVICE_MAINTYPE.ERSC_ASIA && Major >= 200)
                    return (byte)(Major - 200);
                else if ((DevType == DEVICE_MAINTYPE.AI || DevType == DEVICE_MAINTYPE.DEMATIC || DevType == DEVICE_MAINTYPE.IO || DevType == DEVICE_MAINTYPE.CONVEYPROXY) && Major >= 100)
                    return (byte)(Major - 100);
                else if (DevType == DEVICE_MAINTYPE.AI_48V && Major >= 150)
                    return (byte)(Major - 150);

                return Major;
            }
        }

        /// <summary>
        /// Packs the raw, untransformed major into bits 16-23, the minor into 8-15 and the bug-fix
        /// into 0-7, counting a missing bug-fix as 0; for example, 3.12.5 gives 0x030C05.
        /// </summary>
        public uint DwordRev => (uint)((Major << 16) + (Minor << 8) + (BugFix ?? 0));

        public bool IsBiggerOrEqualTo(byte major, byte minor, byte? bugFix = null) => CompareTo(major, minor, bugFix) >= 0;
        /// <summary>
        /// CompareTo only returns -1, 0 or 1, so "&gt;= 1" here and "&lt;= -1" below act as "&gt;
        /// 0" and "&lt; 0".
        /// </summary>
        public bool IsBiggerThan(byte major, byte minor, byte? bugFix = null) => CompareTo(major, minor, bugFix) >= 1;
        public bool IsLessOrEqualTo(byte major, byte minor, byte? bugFix = null) => CompareTo(major, minor, bugFix) <= 0;
        public bool IsLessThan(byte major, byte minor, byte? bugFix = null) => CompareTo(major, minor, bugFix) <= -1;
        public bool IsDifferentFrom(IFirmwareVersion other) => CompareTo(other) != 0;
        public bool IsBiggerOrEqualTo(IFirmwareVersion other) => CompareTo(other) >= 0;

        /// <summary>
        /// The other side's transformed major is passed, so both sides are compared on the same
        /// scale.
        /// </summary>
        public int CompareTo(IFirmwareVersion other) => CompareTo(other.MajorRevTransformed, other.Minor, other.BugFix);

        public int CompareTo(byte major, byte minor, byte? bugFix = null) {
            if (MajorRevTransformed > major) return 1;
            if (MajorRevTransformed < major) return -1;

            if (Minor > minor) return 1;
            if (Minor < minor) return -1;

            // The bug-fix only counts when both sides have one; if either is null, versions with
            // equal major and minor compare as 0.
            if (BugFix != null && bugFix != null) {
                if (BugFix > bugFix) return 1;
                if (BugFix < bugFix) return -1;
            }

            return 0;
        }

        /// <summary>
        /// Uses the raw major, whereas the user-friendly and file-name forms use the transformed
        /// one.
        /// </summary>
        public string ToStringFull() {
            if (BugFix == null) return string.Format("{0}.{1:00}", Major, Minor);
            if (BugFix > 0) return string.Format("{0}.{1:00}.{2:00}", Major, Minor, BugFix);
            // For these two types a zero bug-fix prints like a missing one; for all others it
            // prints as ".0".
            if (DevType == DEVICE_MAINTYPE.ERSC || DevType == DEVICE_MAINTYPE.CONVEYNET_IP) return $"{Major}.{Minor:00}";
            return string.Format("{0}.{1:00}.0", Major, Minor);
        }
        public string ToStringUserFriendly(bool no_bug_fix_shown = false) {
            if (BugFix == null || no_bug_fix_shown) return string.Format("{0}.{1:00}", MajorRevTransformed, Minor);
            if (BugFix > 0) return string.Format("{0}.{1:00}.{2:00}", MajorRevTransformed, Minor, BugFix);
            if (DevType == DEVICE_MAINTYPE.ERSC || DevType == DEVICE_MAINTYPE.CONVEYNET_IP) return $"{MajorRevTransformed}.{Minor:00}";
            return string.Format("{0}.{1:00}.0", MajorRevTransformed, Minor);
        }
        /// <summary>
        /// Follows the same cases as ToStringUserFriendly but joins with underscores and does not
        /// zero-pad the bug-fix, giving 3_12_5 rather than 3.12.05.
        /// </summary>
        public string FileNameToModule(bool no_bug_fix_shown) {
            if (BugFix == null || no_bug_fix_shown) return string.Format("{0}_{1:00}", MajorRevTransformed, Minor);
            if (BugFix > 0) return string.Format("{0}_{1:00}_{2}", MajorRevTransformed, Minor, BugFix);
            if (DevType == DEVICE_MAINTYPE.ERSC || DevType == DEVICE_MAINTYPE.CONVEYNET_IP) return $"{MajorRevTransformed}_{Minor:00}";
            return string.Format("{0}_{1:00}_0", MajorRevTransformed, Minor);
        }

        public override string ToString() => ToStringUserFriendly();
    }

    public class FirmwareVersion : BaseFirmwareVersion, IFirmwareVersion {

        private byte _Major;
        private byte _Minor;
        private byte? _BugFix;

        public override byte Major => _Major;
        public override byte Minor => _Minor;
        public override byte? BugFix => _BugFix;

        /// <summary>
        /// Puts the major in the high byte and the minor in the low byte. The setter splits a
        /// ushort the same way and leaves the bug-fix unchanged, so 0x030C sets 3 and 12.
        /// </summary>
        public ushort MajorMinor { get => (ushort)((Major << 8) | (Minor & 0xff)); set { _Major = (byte)(value >> 8); _Minor = (byte)(value & 0xff); } }

        public FirmwareVersion(byte major, byte minor, byte? bugfix = null) : base() {
            _Major = major;
            _Minor = minor;
            _BugFix = bugfix;
        }

        public FirmwareVersion(ushort majorMinor) : base() {
            // The bug-fix stays null with this constructor.
            MajorMinor = majorMinor;
        }

        /// <summary>
        /// Only major and minor change; any bug-fix set earlier is kept.
        /// </summary>
        public void SetRev(byte major, byte minor) {
            _Major = major;
            _Minor = minor;
        }

    }

    public class ISNodeFWVersion : FirmwareVersion {

        IISNode Node;

        /// <summary>
        /// Read from the node on every access, so offsets and formatting follow the node's current
        /// type.
        /// </summary>
        protected override DEVICE_MAINTYPE? DevType => Node.NodeEnumType;

        public ISNodeFWVersion(IISNode node, byte major, byte minor, byte? bugfix = null) : base(major, minor, bugfix) {
            Node = node;
        }

        /// <summary>
        /// Starts at 0.00 with no bug-fix, through the ushort constructor.
        /// </summary>
        public ISNodeFWVersion(IISNode node) : base(0) {
            Node = node;
        }

    }

    public class DevTypeFirmwareVersion : FirmwareVersion {
        DEVICE_MAINTYPE _DevType;
        protected override DEVICE_MAINTYPE? DevType => _DevType;
        public DevTypeFirmwareVersion(DEVICE_MAINTYPE devType, byte major, byte minor, byte? bugfix = null) : base(major, minor, bugfix) {
            _DevType = devType;
        }

    }

}
