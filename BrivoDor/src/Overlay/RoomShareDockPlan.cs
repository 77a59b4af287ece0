/*
 * Holds fixed sizes for the shared-screen dock: classroom docks are wider, draggable and show at
 * most two larger tiles, while other kinds show up to four smaller tiles.
 */
namespace BrivoDor.Overlay;

public readonly record struct StageRect(int X, int Y, int Width, int Height)
{
	public int Right => X + Width;
	public int Bottom => Y + Height;
	/// <summary>
	/// A zero or negative width or height makes a rect invalid.
	/// </summary>
	public bool IsValid => Width > 0 && Height > 0;
}

public static class RoomShareDockPlan
{
	public const double CollapsedWidth = 58;
	public const double HeaderHeight = 32;
	public const double DragThreshold = 4;
	public const double Margin = 8;

	public static double ExpandedWidth(RoomShareDockKind kind) => kind == RoomShareDockKind.Classroom ? 236 : 204;

	public static double TileWidth(RoomShareDockKind kind) => kind == RoomShareDockKind.Classroom ? 220 : 188;

	public static double TileHeight(RoomShareDockKind kind) => kind == RoomShareDockKind.Classroom ? 165 : 141;

	public static int MaxTiles(RoomShareDockKind kind) => kind == RoomShareDockKind.Classroom ? 2 : 4;

	public static bool IsDraggable(RoomShareDockKind kind) => kind == RoomShareDockKind.Classroom;
}
