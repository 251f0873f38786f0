// Stand-in for GirCore's WebKit 6.0 binding (not served): the C functions of Debian's
// libwebkitgtk-6.0 and of GLib that the stand-in's classes hand their work on to.
using System.Runtime.InteropServices;

namespace WebKit;

internal static class Native
{
    private const string WebKitLibrary = "libwebkitgtk-6.0.so.4";
    private const string JavaScriptCoreLibrary = "libjavascriptcoregtk-6.0.so.1";
    private const string GObjectLibrary = "libgobject-2.0.so.0";
    private const string GLibLibrary = "libglib-2.0.so.0";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void UriSchemeRequestCallback(IntPtr request, IntPtr userData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void AsyncReadyCallback(IntPtr source, IntPtr result, IntPtr userData);

    [DllImport(WebKitLibrary)]
    internal static extern nuint webkit_web_view_get_type();

    [DllImport(WebKitLibrary)]
    internal static extern nuint webkit_user_content_manager_get_type();

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_web_view_new();

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_web_view_get_context(IntPtr webView);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_web_view_get_user_content_manager(IntPtr webView);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_web_view_get_uri(IntPtr webView);

    [DllImport(WebKitLibrary)]
    internal static extern void webkit_web_view_load_uri(IntPtr webView, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri);

    [DllImport(WebKitLibrary)]
    internal static extern void webkit_web_view_evaluate_javascript(IntPtr webView,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string script, nint length, IntPtr worldName, IntPtr sourceUri,
        IntPtr cancellable, AsyncReadyCallback callback, IntPtr userData);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_web_view_evaluate_javascript_finish(IntPtr webView, IntPtr result,
        out IntPtr error);

    [DllImport(WebKitLibrary)]
    internal static extern void webkit_web_context_register_uri_scheme(IntPtr context,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme, UriSchemeRequestCallback callback, IntPtr userData,
        IntPtr destroyNotify);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_uri_scheme_request_get_scheme(IntPtr request);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_uri_scheme_request_get_uri(IntPtr request);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_uri_scheme_request_get_path(IntPtr request);

    [DllImport(WebKitLibrary)]
    internal static extern void webkit_uri_scheme_request_finish(IntPtr request, IntPtr stream, long length,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? contentType);

    [DllImport(WebKitLibrary)]
    internal static extern void webkit_uri_scheme_request_finish_error(IntPtr request, IntPtr error);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_user_script_new([MarshalAs(UnmanagedType.LPUTF8Str)] string source,
        UserContentInjectedFrames injectedFrames, UserScriptInjectionTime injectionTime,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] allowList,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] blockList);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_user_script_new_for_world([MarshalAs(UnmanagedType.LPUTF8Str)] string source,
        UserContentInjectedFrames injectedFrames, UserScriptInjectionTime injectionTime,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string worldName,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] allowList,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] blockList);

    [DllImport(WebKitLibrary)]
    internal static extern void webkit_user_content_manager_add_script(IntPtr manager, IntPtr script);

    [DllImport(WebKitLibrary)]
    internal static extern bool webkit_user_content_manager_register_script_message_handler(IntPtr manager,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName);

    [DllImport(WebKitLibrary)]
    internal static extern void webkit_policy_decision_ignore(IntPtr decision);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_navigation_policy_decision_get_navigation_action(IntPtr decision);

    [DllImport(WebKitLibrary)]
    internal static extern bool webkit_navigation_action_is_user_gesture(IntPtr action);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_navigation_action_get_request(IntPtr action);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_response_policy_decision_get_request(IntPtr decision);

    [DllImport(WebKitLibrary)]
    internal static extern bool webkit_response_policy_decision_is_main_frame_main_resource(IntPtr decision);

    [DllImport(WebKitLibrary)]
    internal static extern IntPtr webkit_uri_request_get_uri(IntPtr request);

    [DllImport(WebKitLibrary)]
    internal static extern uint webkit_network_error_quark();

    [DllImport(JavaScriptCoreLibrary)]
    internal static extern IntPtr jsc_value_to_string(IntPtr value);

    [DllImport(GObjectLibrary)]
    internal static extern IntPtr g_object_ref(IntPtr instance);

    [DllImport(GObjectLibrary)]
    internal static extern void g_object_unref(IntPtr instance);

    [DllImport(GObjectLibrary)]
    internal static extern IntPtr g_value_get_object(IntPtr value);

    [DllImport(GObjectLibrary)]
    internal static extern int g_value_get_enum(IntPtr value);

    [DllImport(GLibLibrary)]
    internal static extern void g_free(IntPtr memory);

    [DllImport(GLibLibrary)]
    internal static extern void g_error_free(IntPtr error);

    /// <summary>
    /// A string WebKit keeps; null stays null.
    /// </summary>
    internal static string? String(IntPtr utf8) => Marshal.PtrToStringUTF8(utf8);

    /// <summary>
    /// A string handed over to the caller, freed once read.
    /// </summary>
    internal static string? TakeString(IntPtr utf8)
    {
        try
        {
            return Marshal.PtrToStringUTF8(utf8);
        }
        finally
        {
            g_free(utf8);
        }
    }

    /// <summary>
    /// WebKit is used from the GLib main thread only; calls from other threads are queued there.
    /// </summary>
    internal static void OnMainThread(Action action)
    {
        // Every action is queued as a one-shot idle callback, even when the caller is already on
        // the GLib main thread, so it runs on a later pass of the main loop and the caller returns
        // first; returning false removes the source after that single run.
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
        {
            action();
            return false;
        });
    }
}
