// Stand-in placeholders for namespaces of the Crestron SDK that the driver's sources name only in using
// directives: one type each, so that the namespace exists.
namespace Crestron.RAD.Common.Enums { internal class Placeholder { } }
namespace Crestron.RAD.Common.Attributes.Programming { internal class Placeholder { } }
namespace Crestron.RAD.DeviceTypes.PowerManagement { internal class Placeholder { } }
namespace Crestron.RAD.DeviceTypes.Display { internal class Placeholder { } }
namespace Crestron.SimplSharp.Reflection { internal class Placeholder { } }
namespace Crestron.SimplSharp.CrestronIO { internal class Placeholder { } }
