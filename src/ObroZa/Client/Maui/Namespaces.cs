// Namespaces of the shared layer that these files import but whose types they do not use.
namespace ObroZa.Shared.Constants { }
namespace ObroZa.Shared.Exceptions { }
namespace ObroZa.Shared.Services { }
namespace ObroZa.Shared.Dtos.BitDevice { }
namespace ObroZa.Shared.Dtos.Enums { }
namespace ObroZa.Client.Maui.CBFS { }
namespace ObroZa.Client.Core.Controllers.Identity { }
