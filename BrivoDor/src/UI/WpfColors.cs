/*
 * Shared colours of the in-class UI, imported with `using static` by the classroom window.
 */
namespace BrivoDor.UI;

public static class WpfColors
{
}
