// The project's own namespaces that the scripts import but that hold none of the types they use:
// declared here so that their using lines resolve.
namespace CyneRa.Accounts.Models { }
namespace CyneRa.BooleanFramework { }
namespace CyneRa.Controllers.Newsletter { }
namespace CyneRa.Core { }
namespace CyneRa.Database { }
namespace CyneRa.Firebase { }
namespace CyneRa.Furnace { }
namespace CyneRa.OfflineAssetLibrary { }
namespace CyneRa.TouchControls { }
namespace CyneRa.UI { }
namespace CyneRa.Unity { }
namespace Serialization { }
namespace Network { }
namespace MakerSplash.LocalNotification { }
namespace Zalletia.LoginSchool { }
namespace BinaryStorage { }
namespace GifAssets { }
