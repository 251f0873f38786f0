// Stand-in for GirCore's JavaScriptCore 6.0 binding (not served): the JSCValue that a script
// message carries, read through Debian's libjavascriptcoregtk-6.0.
using static WebKit.Native;

namespace JavaScriptCore;

public class Value(IntPtr pointer)
{
    public override string ToString() => TakeString(jsc_value_to_string(pointer)) ?? string.Empty;
}
