// Stand-in for GirCore's WebKit 6.0 binding (GirCore.WebKit-6.0), which is not served: only the
// members WebKitGtk calls, in the forms it calls them, handed on to Debian's libwebkitgtk-6.0
// through P/Invoke (Native.cs). Signals go through GirCore's own GObject signal classes.
using System.Runtime.InteropServices;
using GObject;
using static WebKit.Native;

namespace WebKit;

public enum UserContentInjectedFrames
{
    AllFrames,
    TopFrame
}

public enum UserScriptInjectionTime
{
    Start,
    End
}

public enum PolicyDecisionType
{
    NavigationAction,
    NewWindowAction,
    Response
}

public delegate void URISchemeRequestCallback(URISchemeRequest request);

public static class Functions
{
    public static GLib.Quark NetworkErrorQuark() => new(webkit_network_error_quark());
}

/// <summary>
/// A WebKitWebView, made by webkit_web_view_new.
/// </summary>
public class WebView : Gtk.Widget, GTypeProvider
{
    public static readonly ReturningSignal<WebView, DecidePolicySignalArgs, bool> DecidePolicySignal =
        new("decide-policy", "DecidePolicy");

    private UserContentManager? userContentManager;

    public WebView() : base(new Gtk.Internal.WidgetHandle(webkit_web_view_new()))
    {
    }

    private IntPtr Pointer => Handle.DangerousGetHandle();

    /// <summary>
    /// GirCore looks signals up on this type.
    /// </summary>
    public static new GObject.Type GetGType() => new(webkit_web_view_get_type());

    public WebContext? WebContext => new(webkit_web_view_get_context(Pointer));

    public event ReturningSignalHandler<WebView, DecidePolicySignalArgs, bool> OnDecidePolicy
    {
        add => DecidePolicySignal.Connect(this, value, false, null!);
        remove => DecidePolicySignal.Disconnect(this, value);
    }

    public UserContentManager GetUserContentManager()
    {
        return userContentManager ??= new UserContentManager(webkit_web_view_get_user_content_manager(Pointer));
    }

    public string? GetUri() => String(webkit_web_view_get_uri(Pointer));

    /// <summary>
    /// Unlike GirCore, whose LoadUri calls webkit_web_view_load_uri at once on the calling thread,
    /// this stub queues the call on the GLib main loop, so it returns before the load has started.
    /// </summary>
    public void LoadUri(string uri) => OnMainThread(() => webkit_web_view_load_uri(Pointer, uri));

    /// <summary>
    /// Completes once the script has run; a script that throws fails the task.
    /// </summary>
    public Task EvaluateJavascriptAsync(string script)
    {
        // Unlike GirCore, whose EvaluateJavascriptAsync yields the script's JavaScriptCore.Value,
        // this stub's task carries no result: the finish callback drops its reference to the value
        // and only completes the task.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        OnMainThread(() => webkit_web_view_evaluate_javascript(Pointer, script, -1, IntPtr.Zero, IntPtr.Zero,
            IntPtr.Zero, EvaluateJavascriptFinished, GCHandle.ToIntPtr(GCHandle.Alloc(completion))));
        return completion.Task;
    }

    private static readonly Native.AsyncReadyCallback EvaluateJavascriptFinished = (source, result, userData) =>
    {
        GCHandle handle = GCHandle.FromIntPtr(userData);
        var completion = (TaskCompletionSource)handle.Target!;
        handle.Free();
        IntPtr value = webkit_web_view_evaluate_javascript_finish(source, result, out IntPtr error);
        if (error != IntPtr.Zero)
        {
            // GError: a quark, an int code, then the message.
            completion.SetException(new InvalidOperationException(String(Marshal.ReadIntPtr(error, 8))));
            g_error_free(error);
            return;
        }
        if (value != IntPtr.Zero)
        {
            g_object_unref(value);
        }
        completion.SetResult();
    };

    public class DecidePolicySignalArgs : SignalArgs
    {
        public PolicyDecisionType DecisionType => (PolicyDecisionType)g_value_get_enum(Args[2].Handle.DangerousGetHandle());

        public PolicyDecision Decision
        {
            get
            {
                IntPtr decision = g_value_get_object(Args[1].Handle.DangerousGetHandle());
                return DecisionType == PolicyDecisionType.Response
                    ? new ResponsePolicyDecision(decision)
                    : new NavigationPolicyDecision(decision);
            }
        }
    }
}

public class WebContext(IntPtr pointer)
{
    // WebKit keeps calling these for the life of the process.
    private static readonly List<Native.UriSchemeRequestCallback> Callbacks = new();

    public void RegisterUriScheme(string scheme, URISchemeRequestCallback callback)
    {
        Native.UriSchemeRequestCallback native = (request, _) => callback(new URISchemeRequest(request));
        lock (Callbacks)
        {
            Callbacks.Add(native);
        }
        webkit_web_context_register_uri_scheme(pointer, scheme, native, IntPtr.Zero, IntPtr.Zero);
    }
}

public class URISchemeRequest(IntPtr pointer)
{
    public string? GetScheme() => String(webkit_uri_scheme_request_get_scheme(pointer));

    public string? GetUri() => String(webkit_uri_scheme_request_get_uri(pointer));

    public string? GetPath() => String(webkit_uri_scheme_request_get_path(pointer));

    public void Finish(Gio.InputStream stream, long streamLength, string? contentType)
    {
        webkit_uri_scheme_request_finish(pointer, stream.Handle.DangerousGetHandle(), streamLength, contentType);
    }

    public void FinishError(GLib.Error error)
    {
        webkit_uri_scheme_request_finish_error(pointer, error.Handle.DangerousGetHandle());
    }
}

public class UserScript
{
    internal IntPtr Pointer { get; }

    private UserScript(IntPtr pointer)
    {
        Pointer = pointer;
    }

    public static UserScript New(string source, UserContentInjectedFrames injectedFrames,
        UserScriptInjectionTime injectionTime, string[]? allowList, string[]? blockList)
    {
        return new UserScript(webkit_user_script_new(source, injectedFrames, injectionTime,
            NullTerminated(allowList), NullTerminated(blockList)));
    }

    public static UserScript NewForWorld(string source, UserContentInjectedFrames injectedFrames,
        UserScriptInjectionTime injectionTime, string worldName, string[]? allowList, string[]? blockList)
    {
        return new UserScript(webkit_user_script_new_for_world(source, injectedFrames, injectionTime, worldName,
            NullTerminated(allowList), NullTerminated(blockList)));
    }

    private static string?[] NullTerminated(string[]? list) => [.. list ?? [], null];
}

/// <summary>
/// The view's WebKitUserContentManager, held with a reference of its own.
/// </summary>
public class UserContentManager : GObject.Object, GTypeProvider
{
    public static readonly Signal<UserContentManager, ScriptMessageReceivedSignalArgs> ScriptMessageReceivedSignal =
        new("script-message-received", "ScriptMessageReceived");

    internal UserContentManager(IntPtr pointer) : base(new GObject.Internal.ObjectHandle(g_object_ref(pointer)))
    {
    }

    private IntPtr Pointer => Handle.DangerousGetHandle();

    public static new GObject.Type GetGType() => new(webkit_user_content_manager_get_type());

    public void AddScript(UserScript script) => webkit_user_content_manager_add_script(Pointer, script.Pointer);

    public bool RegisterScriptMessageHandler(string name, string? worldName)
    {
        return webkit_user_content_manager_register_script_message_handler(Pointer, name, worldName);
    }

    public class ScriptMessageReceivedSignalArgs : SignalArgs
    {
        public JavaScriptCore.Value Value => new(g_value_get_object(Args[1].Handle.DangerousGetHandle()));
    }
}

public class PolicyDecision(IntPtr pointer)
{
    protected IntPtr Pointer => pointer;

    public void Ignore() => webkit_policy_decision_ignore(pointer);
}

public class NavigationPolicyDecision(IntPtr pointer) : PolicyDecision(pointer)
{
    public NavigationAction GetNavigationAction() =>
        new(webkit_navigation_policy_decision_get_navigation_action(Pointer));
}

public class ResponsePolicyDecision(IntPtr pointer) : PolicyDecision(pointer)
{
    public URIRequest GetRequest() => new(webkit_response_policy_decision_get_request(Pointer));

    public bool IsMainFrameMainResource() => webkit_response_policy_decision_is_main_frame_main_resource(Pointer);
}

public class NavigationAction(IntPtr pointer)
{
    public bool IsUserGesture() => webkit_navigation_action_is_user_gesture(pointer);

    public URIRequest GetRequest() => new(webkit_navigation_action_get_request(pointer));
}

public class URIRequest(IntPtr pointer)
{
    public string? GetUri() => String(webkit_uri_request_get_uri(pointer));
}
