// Stand-in for the game's servers on 127.0.0.1: the CDN (GET of a file under a root folder, the query
// ignored, else 404) and the platform's step API (GET /platform/api/getClient/ answers 200 and prints
// the report). Run: mono Server.exe <rootFolder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

public class Server
{
    private readonly HttpListener mListener = new HttpListener();
    private readonly string mRoot;
    public readonly List<string> reports = new List<string>();

    public Server(string root, int port)
    {
        mRoot = root;
        mListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        mListener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        new Server(args[0], int.Parse(args[1]));
        Console.WriteLine("Serving {0} on http://127.0.0.1:{1}/", args[0], args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Stop()
    {
        mListener.Close();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = mListener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            Answer(context.Request, context.Response);
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        string file = Path.Combine(mRoot, path.TrimStart('/'));
        if (path == "/platform/api/getClient/")
        {
            string report = string.Format("log_type={0} step={1} str={2} key={3}", request.QueryString["log_type"], request.QueryString["step"], request.QueryString["str"], request.QueryString["key"]);
            lock (reports)
                reports.Add(report);
            Console.WriteLine(report);
        }
        else if (File.Exists(file))
        {
            byte[] data = File.ReadAllBytes(file);
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
        else
        {
            response.StatusCode = 404;
        }
        response.Close();
    }
}
