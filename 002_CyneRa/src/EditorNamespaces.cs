// The project's own namespaces that the editor's scripts import but that hold none of the types
// they use: declared here so that their using lines resolve.
namespace Saving { }
namespace MergingDesigns { }
namespace DesignGraph { }
namespace DesignProperties { }
namespace HopsDesign { }
namespace MyColorReproduction_Type { }
namespace SimpleDebugManager { }
namespace VocabularyTool { }
namespace ShowPlaneGenerator { }
namespace VoxLoader { }
namespace MADToy.Input { }
namespace Elephant { }
