using System;
using System.Net;
using System.Text;
using System.Threading;

namespace TrainSimV0._2
{
    /// <summary>
    /// One HTTP route: an HttpListener on a single prefix, served on a background thread. The
    /// handler's string is the response body.
    /// </summary>
    class WebServerRoute
    {
        private Func<HttpListenerRequest, string> method;
        private HttpListener listener;

        public WebServerRoute(Func<HttpListenerRequest, string> method, string prefix)
        {
            this.method = method;
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
        }

        /// <summary>
        /// The listener is listening when Run returns. The serving thread is a background one, so
        /// it does not keep the program open after the window closes.
        /// </summary>
        public void Run()
        {
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }

                // A handler that throws answers in the same form as Interface's own errors, and
                // the route goes on serving.
                string result;
                try
                {
                    result = method(context.Request);
                }
                catch (Exception e)
                {
                    result = "Error:  " + e.Message;
                }

                byte[] buffer = Encoding.UTF8.GetBytes(result);
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();
            }
        }

        public void Stop()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
