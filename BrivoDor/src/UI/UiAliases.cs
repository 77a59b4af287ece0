/*
 * Names the UI files import through aliases; no member of them is called yet.
 */
namespace BrivoDor.UI;

/// <summary>Fluent icon names (imported as Icons by the meeting room).</summary>
public static class FluentIcon
{
}

/// <summary>Message boxes without chrome (imported as MessageBox by the classroom share code).</summary>
public static class PureMessageBox
{
}
