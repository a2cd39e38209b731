using System.Runtime.InteropServices;

namespace MelsaTia {
public static partial class ShellShortcut {
 /// <summary>
 /// The Windows Shell's ShellLink coclass; Create and ReadTarget cast it to IShellLinkW and
 /// IPersistFile.
 /// </summary>
 [ComImport,Guid("00021401-0000-0000-C000-000000000046")]class ShellLinkObject{}
}
}
