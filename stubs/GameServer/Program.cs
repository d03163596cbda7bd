// Stand-in for the game's version and download server, not the real server. It is reached as an HTTP proxy
// (the launcher is started with http_proxy=http://127.0.0.1:PORT), so every host the launcher names reaches it:
// a POST (the launcher's pack) is answered with FOLDER/versions.json, a GET with the file in FOLDER named by
// the URL path's last part, or 404 with a short text. Start: dotnet run --project stubs/GameServer -- PORT FOLDER
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class GameServer
{
    /// <summary>Serves FOLDER on PORT; received gets a line for each request and the body it sent.</summary>
    public static HttpListener Start(int port, string folder, Action<string, byte[]> received)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://+:" + port + "/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    Answer(listener.GetContext(), folder, received);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException)
                {
                }
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext context, string folder, Action<string, byte[]> received)
    {
        HttpListenerRequest request = context.Request;
        MemoryStream body = new MemoryStream();
        request.InputStream.CopyTo(body);
        string name = request.HttpMethod == "POST" ? "versions.json" : Path.GetFileName(request.Url.AbsolutePath);
        string path = Path.Combine(folder, name);
        byte[] answer;
        if (name.Length > 0 && File.Exists(path))
        {
            answer = File.ReadAllBytes(path);
        }
        else
        {
            context.Response.StatusCode = 404;
            answer = Encoding.UTF8.GetBytes("not found: " + name);
        }
        received(request.HttpMethod + " " + request.RawUrl + " (" + body.Length + " bytes) -> " + context.Response.StatusCode, body.ToArray());
        context.Response.ContentLength64 = answer.Length;
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }

    static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1], (line, body) => Console.WriteLine(line));
        Console.WriteLine("GameServer: http_proxy=http://127.0.0.1:" + args[0] + ", serving " + Path.GetFullPath(args[1]));
        Thread.Sleep(Timeout.Infinite);
    }
}
