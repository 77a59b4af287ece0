// Stand-in for the FlyleafLib library, which no registry serves: only the members the application calls.
namespace FlyleafLib.MediaPlayer { }
namespace FlyleafLib.Controls.WPF { public class FlyleafHost : System.Windows.Controls.ContentControl { } }
