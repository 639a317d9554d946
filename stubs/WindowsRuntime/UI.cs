// Stand-in for Windows.UI.Xaml (Application, Window, UnhandledExceptionEventArgs) and
// Windows.UI.Core (CoreWindow, VisibilityChangedEventArgs). Their events belong to the host
// app, so each has one plain method that raises it: the example and the tests play the host.
// Windows.UI.Xaml.Media.Imaging and Windows.Networking.Connectivity are only imported by src/
// and hold one type each so that the imports compile.
using System;
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public sealed class UnhandledExceptionEventArgs : EventArgs
    {
        public UnhandledExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class Application
    {
        public static Application Current { get; } = new Application();

        public event EventHandler<UnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// The host's part: reports an exception that nothing in the app caught.
        /// </summary>
        public void RaiseUnhandledException(Exception exception)
        {
            UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(exception));
        }
    }

    public sealed class Window
    {
        public static Window Current { get; } = new Window();

        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }
}

namespace Windows.UI.Core
{
    public sealed class VisibilityChangedEventArgs : EventArgs
    {
        public VisibilityChangedEventArgs(bool visible)
        {
            Visible = visible;
        }

        public bool Visible { get; }
    }

    public sealed class CoreWindow
    {
        public event EventHandler<VisibilityChangedEventArgs> VisibilityChanged;

        /// <summary>
        /// The host's part: the window was shown (true) or hidden, as when the app is backgrounded.
        /// </summary>
        public void RaiseVisibilityChanged(bool visible)
        {
            VisibilityChanged?.Invoke(this, new VisibilityChangedEventArgs(visible));
        }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage
    {
    }
}

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None,
        LocalAccess,
        ConstrainedInternetAccess,
        InternetAccess
    }
}
