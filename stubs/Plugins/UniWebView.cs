// Stand-in for the UniWebView plug-in: a plain web view that loads files and http URLs without drawing anything.
// A "uniwebview://" URL is a page's message, as in the plug-in. Key codes, orientation changes and the close
// request come from the device: the host raises them with RaiseKeyCode, RaiseOrientationChanged and RaiseShouldClose.
using System;
using System.Collections;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

public enum UniWebViewTransitionEdge { None, Top, Left, Bottom, Right }

public struct UniWebViewMessage
{
    public UniWebViewMessage(string rawMessage) { RawMessage = rawMessage; }

    public string RawMessage { get; }
}

public class UniWebView : MonoBehaviour
{
    public delegate void KeyCodeReceivedDelegate(UniWebView webView, int keyCode);
    public delegate void PageStartedDelegate(UniWebView webView, string url);
    public delegate void OreintationChangedDelegate(UniWebView webView, ScreenOrientation orientation);
    public delegate void PageErrorReceivedDelegate(UniWebView webView, int errorCode, string errorMessage);
    public delegate void PageFinishedDelegate(UniWebView webView, int statusCode, string url);
    public delegate bool ShouldCloseDelegate(UniWebView webView);
    public delegate void MessageReceivedDelegate(UniWebView webView, UniWebViewMessage message);

    public event KeyCodeReceivedDelegate OnKeyCodeReceived;
    public event PageStartedDelegate OnPageStarted;
    public event OreintationChangedDelegate OnOreintationChanged;
    public event PageErrorReceivedDelegate OnPageErrorReceived;
    public event PageFinishedDelegate OnPageFinished;
    public event ShouldCloseDelegate OnShouldClose;
    public event MessageReceivedDelegate OnMessageReceived;

    private static readonly HttpClient http = new HttpClient();

    public Rect Frame { get; set; }
    public bool Visible { get; private set; }
    public UniWebViewTransitionEdge Edge { get; private set; }
    public bool BackButtonEnabled { get; private set; } = true;
    public bool ToolbarShown { get; private set; }
    public bool ToolbarOnTop { get; private set; }

    public void Load(string url, bool skipEncoding)
    {
        if (url.StartsWith("uniwebview://"))
        {
            OnMessageReceived?.Invoke(this, new UniWebViewMessage(url));
            return;
        }
        OnPageStarted?.Invoke(this, url);
        StartCoroutine(Loading(url));
    }

    // A file path or file:// URL loads when the file can be read; an http URL when the server answers with success.
    private IEnumerator Loading(string url)
    {
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            // The engine's WWW reads file paths and file:// URLs by one rule.
            using (var file = new WWW(url))
            {
                if (file.error == null) OnPageFinished?.Invoke(this, 200, url);
                else OnPageErrorReceived?.Invoke(this, -1100, file.error);
            }
            yield break;
        }
        var get = http.GetAsync(url);
        while (!get.IsCompleted) yield return null;
        if (get.Status != TaskStatus.RanToCompletion)
        {
            OnPageErrorReceived?.Invoke(this, -1, get.Exception?.GetBaseException().Message ?? "canceled");
            yield break;
        }
        using var response = get.Result;
        if (response.IsSuccessStatusCode) OnPageFinished?.Invoke(this, (int)response.StatusCode, url);
        else OnPageErrorReceived?.Invoke(this, (int)response.StatusCode, response.ReasonPhrase);
    }

    public void RaiseKeyCode(int keyCode) => OnKeyCodeReceived?.Invoke(this, keyCode);

    public void RaiseOrientationChanged(ScreenOrientation orientation) => OnOreintationChanged?.Invoke(this, orientation);

    // True when the view may close.
    public bool RaiseShouldClose() => OnShouldClose?.Invoke(this) ?? true;

    public void Show(bool fade, UniWebViewTransitionEdge edge)
    {
        Visible = true;
        Edge = edge;
    }

    public void Hide(bool fade)
    {
        Visible = false;
    }

    public void SetBackButtonEnabled(bool enabled)
    {
        BackButtonEnabled = enabled;
    }

    public void SetShowToolbar(bool show, bool animated, bool onTop, bool adjustInset)
    {
        ToolbarShown = show;
        ToolbarOnTop = onTop;
    }

    // Nothing is cached by this plain view.
    public void CleanCache()
    {
    }
}
