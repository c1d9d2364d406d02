namespace Microsoft.DirectX { }
namespace Microsoft.DirectX.Direct3D { }
namespace DevComponents.DotNetBar { }
namespace DevComponents.DotNetBar.Controls { }
namespace Xceed.Compression.Formats { }
