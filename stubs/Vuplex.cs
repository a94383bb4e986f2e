/*
 * Stand-in for Vuplex's web view, which the game shows its Web UI in. It runs no JavaScript: it
 * prints each script it is given and keeps it, with its result callback, for the host and the tests
 * to read and answer; a message the page posts comes in through HandleMessageEmitted. Not Vuplex
 * itself; only what the toolkit, the example host and the tests call.
 */
using System.Runtime.CompilerServices;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        void ExecuteJavaScript(string javaScript, Il2CppSystem.Action<string> callback);
    }

    public class CanvasWebViewPrefab
    {
        public IWebView WebView { get; set; }
    }
}

namespace Vuplex.WebView.Internal
{
    /// <summary>The web view: the scripts it was given, and the messages its page posts.</summary>
    public class BaseWebView : IWebView
    {
        private readonly List<string> _scripts = [];
        private readonly Queue<Il2CppSystem.Action<string>> _waiting = new();

        /// <summary>Every script given so far, oldest first.</summary>
        public IReadOnlyList<string> Scripts
        {
            get { lock (_scripts) return [.. _scripts]; }
        }

        /// <summary>The page's messages that no hook took.</summary>
        public List<string> Unhandled { get; } = [];

        public void ExecuteJavaScript(string javaScript, Il2CppSystem.Action<string> callback)
        {
            Console.WriteLine("[web view] " + javaScript);
            lock (_scripts)
            {
                _scripts.Add(javaScript);
                if (callback != null) _waiting.Enqueue(callback);
            }
        }

        /// <summary>Answers the oldest script still waiting for its result; false when none waits.</summary>
        public bool Reply(string result)
        {
            Il2CppSystem.Action<string> callback;
            lock (_scripts)
                if (!_waiting.TryDequeue(out callback)) return false;
            callback.Invoke(result);
            return true;
        }

        /// <summary>The page posts a message.</summary>
        public void PostMessage(string message) => HandleMessageEmitted(message);

        /// <summary>The view's own handler of a posted message.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void HandleMessageEmitted(string serializedMessage)
        {
            lock (Unhandled) Unhandled.Add(serializedMessage);
            Console.WriteLine("[web view] the game reads " + serializedMessage);
        }
    }
}
