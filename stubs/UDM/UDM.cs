// Stand-in for the UDM desktop app's local bridge, not the real app: it answers GET
// http://127.0.0.1:8765/ping with 200 and {"app":"UDM"} until it is ended, and ignores --minimized.
using System.Net;
using System.Text;

namespace UDM {
    class Program {
        static void Main(string[] args) {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8765/");
            listener.Start();
            while (true) {
                HttpListenerContext ctx = listener.GetContext();
                if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url.AbsolutePath == "/ping") {
                    byte[] body = Encoding.UTF8.GetBytes("{\"app\":\"UDM\"}");
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                } else {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
            }
        }
    }
}
