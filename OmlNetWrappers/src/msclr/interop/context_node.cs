/*
 * Declares a context node whose static flag reports that no context is needed.
 */
namespace msclr.interop
{
internal class context_node : context_node_base
{
  public static bool _Needs_Context = false;
}
}
