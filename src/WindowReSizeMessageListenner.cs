/// <summary>
/// Listens to the player window's resize messages and logs each new size.
/// </summary>
public class WindowReSizeMessageListenner
{
    public void StartListen()
    {
        PlayerWindow.Resized += OnResized;
    }

    public void OnDisable()
    {
        PlayerWindow.Resized -= OnResized;
    }

    private void OnResized(int width, int height)
    {
        LogUtils.LogNormalEvent(string.Format("Window resized to {0}x{1}", width, height));
    }
}
