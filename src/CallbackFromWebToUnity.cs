/*
 * Shows a UniWebView over the screen and relays its callbacks as UnityEvents carrying an int, bool
 * or string, so they can be wired in the Inspector. LoadFromFile creates the web view on first
 * use, then sizes and loads it. destroy removes the component and clears the field, so the next
 * load builds a new one.
 */
using EzComponents;
using UnityEngine;

public class CallbackFromWebToUnity : MonoBehaviour
{
	public UniWebView _webView;
	public IntEvent OnKeyCodeReceived = new IntEvent();
	public BoolEvent OnShouldClose = new BoolEvent();
	public StringEvent OnOreintationChanged = new StringEvent();
	public StringEvent OnPageStarted = new StringEvent();
	public StringEvent OnPageErrorReceived = new StringEvent();
	public StringEvent OnPageFinished = new StringEvent();
	public StringEvent OnReceived = new StringEvent();

	/// <summary>
	/// A width or height of -1 means the full screen size. type is cast to UniWebViewTransitionEdge
	/// for the show transition.
	/// </summary>
	public void LoadFromFile(string path, int type, int left, int top, int width = -1, int height = -1)
	{
		if (_webView == null)
		{
            _webView = CreateWebView ();
        }
        if (width == -1) {
            width = Screen.width;
        }
        if (height == -1) {
            height = Screen.height;
        }
        _webView.Frame = new Rect (left, top, width, height);
		_webView.Load(path,false);
		_webView.Show(false, (UniWebViewTransitionEdge) type);

	}

	private void KeyCodeReceived(UniWebView webView, int keyCode)
	{
		OnKeyCodeReceived.Invoke(keyCode);
	}

	/// <summary>
	/// Always allows closing, after telling listeners.
	/// </summary>
	private bool ShouldClose(UniWebView webView)
	{
		OnShouldClose.Invoke(true);
		return true;
	}

	private void OreintationChanged(UniWebView webView, ScreenOrientation orientation)
	{
		OnOreintationChanged.Invoke(orientation.ToString());
	}

	private void PageStarted(UniWebView webView,string url)
	{
		OnPageStarted.Invoke(url);
	}

	private void PageErrorReceived(UniWebView webView,int errorCode,string errorMessage)
	{
		// Joins the code and the text with "@", so 404 and "Not Found" give "404@Not Found".
		OnPageErrorReceived.Invoke(errorCode + "@" + errorMessage);
	}

	private void PageFinished(UniWebView webView,int statusCode,string url)
	{
		OnPageFinished.Invoke(statusCode + "@" + url);
	}

	private void OnReceivedMessage(UniWebView webView, UniWebViewMessage message)
	{
		OnReceived.Invoke(message.RawMessage);
	}

	
	/// <summary>
	/// Reuses a GameObject named "WebView" if one exists, adds a new UniWebView to it, turns off
	/// the back button and toolbar, and subscribes every relay method.
	/// </summary>
	private UniWebView CreateWebView()
	{
		Debug.Log("Create UniWebView!");
		
		GameObject webObject = GameObject.Find("WebView");

		if (webObject == null)
		{
			webObject = new GameObject("WebView");
		}

		UniWebView webView = webObject.AddComponent<UniWebView>(); 
		webView.SetBackButtonEnabled(false);
		webView.SetShowToolbar(false, false, true, false);
		webView.OnKeyCodeReceived += KeyCodeReceived;
		webView.OnPageStarted += PageStarted;
		webView.OnOreintationChanged += OreintationChanged;
		webView.OnPageErrorReceived += PageErrorReceived;
		webView.OnPageFinished += PageFinished;
		webView.OnShouldClose += ShouldClose;
		webView.OnMessageReceived += OnReceivedMessage;
		return webView;
	}
    public void destroy()
    {
		_webView.Hide(false);
	    _webView.CleanCache();
	    _webView.CancelInvoke();
	    _webView.StopAllCoroutines();
	    Destroy(_webView);
	    _webView = null;
    }
    /// <summary>
    /// Destroys the object named "WebView" but leaves _webView set.
    /// </summary>
    public void DestroyWebView()
	{
		Destroy(GameObject.Find("WebView"));
		Debug.Log("Destroy WebView!");
	}
}
