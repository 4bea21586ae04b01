using System;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// A workout plan: hands out its segments one at a time. Length is -1 for an endless plan,
	/// 0 for a corrupted one and 1 for a single piece.
	/// </summary>
	public interface ISegmentProvider : IDisposable
	{
		string Name { get; }
		int Length { get; }
		bool IsJustRow { get; }
		bool IsNextSegmentRest { get; }
		ISegmentProvider Clone();
		Segment PeekNextSegment();
		Segment PopNextSegment();
	}
}
