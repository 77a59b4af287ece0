// Namespaces that the application's files import and nobody declared; they hold no types yet.
namespace BrivoDor.AI { }
namespace BrivoDor.Bridges { }
namespace BrivoDor.Chat { }
namespace BrivoDor.Controls { }
namespace BrivoDor.Hosting { }
namespace BrivoDor.HwndHosting { }
namespace BrivoDor.Localization { }
namespace BrivoDor.Meeting.Mapping { }
namespace BrivoDor.Meeting.Server { }
namespace BrivoDor.Meeting.Video { }
namespace BrivoDor.Room { }
namespace BrivoDor.ScreenShare { }
namespace BrivoDor.Speech { }
namespace BrivoDor.Util { }
namespace BrivoDor.Windows { }
