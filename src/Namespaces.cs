// Namespaces that files name in a using and hold nothing the app builds.
namespace GarmeTo.POS.Components.Dialogs { }
namespace GarmeTo.POS.Services.Data { }
namespace GarmeTo.POS.Services.Hardware { }
namespace GarmeTo.POS.Services.Peripherals { }
namespace GarmeTo.POS.Services.Printing { }
