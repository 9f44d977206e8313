// Stand-in for the few members of the Silverlight runtime that the app calls: the message box,
// the address of the hosting page and the plug-in's UI thread. Not Silverlight itself.
using System.Collections.Generic;
using System.Threading;

namespace System.Windows
{
    public static class MessageBox
    {
        /// <summary>Writes the message to the console instead of showing a dialog.</summary>
        public static void Show(string messageText)
        {
            Console.WriteLine(messageText);
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static readonly HtmlDocument Document = new HtmlDocument();
    }

    public class HtmlDocument
    {
        /// <summary>The page of the CRM server that hosts the plug-in, here on this machine.</summary>
        public Uri DocumentUri
        {
            get { return new Uri("http://localhost/org/WebResources/lantebex_/ProductEditorSettings.html"); }
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The plug-in's UI thread: work posted to it runs one item at a time on the thread that
    /// called Run, until none is left.
    /// </summary>
    public sealed class UiThread : SynchronizationContext
    {
        readonly Queue<KeyValuePair<SendOrPostCallback, object>> _work = new Queue<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            _work.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public static void Run(Action start)
        {
            UiThread thread = new UiThread();
            SynchronizationContext previous = Current;
            SetSynchronizationContext(thread);
            try
            {
                start();
                while (thread._work.Count > 0)
                {
                    KeyValuePair<SendOrPostCallback, object> item = thread._work.Dequeue();
                    item.Key(item.Value);
                }
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }
    }
}
