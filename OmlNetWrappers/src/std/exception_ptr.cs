/*
 * An 8-byte sequential struct whose Copy and Destroy hooks pass raw pointers straight to native
 * exception-pointer helpers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct exception_ptr
{
  [SpecialName]
  public static unsafe void Copy(exception_ptr* destination, exception_ptr* source)
  {
    OmlApi.__ExceptionPtrCopy(destination, source);
  }

  [SpecialName]
  public static unsafe void Destroy(exception_ptr* target)
  {
    OmlApi.__ExceptionPtrDestroy(target);
  }
}
}
