/*
 * Contract for a firmware version made of major and minor bytes and an optional bug-fix byte, with
 * ordering checks against raw numbers or another version, plus full and user-facing string forms.
 */
namespace AlviZo.Nodes
{
	public interface IFirmwareVersion
	{
		byte MajorRevTransformed { get; }

		byte Major { get; }

		byte Minor { get; }

		byte? BugFix { get; }

		/// <summary>
		/// Each comparison helper takes an optional bugFix that defaults to null, so callers may
		/// compare on major and minor alone.
		/// </summary>
		bool IsBiggerOrEqualTo(byte major, byte minor, byte? bugFix = null);

		bool IsBiggerThan(byte major, byte minor, byte? bugFix = null);

		bool IsLessOrEqualTo(byte major, byte minor, byte? bugFix = null);

		bool IsLessThan(byte major, byte minor, byte? bugFix = null);

		bool IsDifferentFrom(IFirmwareVersion other);

		int CompareTo(IFirmwareVersion other);

		int CompareTo(byte major, byte minor, byte? bugFix = null);

		string ToStringFull();

		string ToStringUserFriendly(bool no_bug_fix_shown = false);
	}
}
