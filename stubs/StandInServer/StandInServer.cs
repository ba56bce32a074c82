// Stand-in for RenleRo's licence API and for the S3 bucket of dealer files and help pages, which have no server here.
// Every licence API call (any request but GET) is refused: HTTP 200 with isSuccess false, an error code and a message.
// GET /{bucket}/{key} serves the file {data folder}/{bucket}/{key}, 404 when there is none.
// Start by hand: dotnet run --project stubs/StandInServer -- PORT DATA_FOLDER
using System.Net;
using System.Text;

namespace RenleRo.Stubs;

public sealed class StandInServer : IDisposable
{
    private const string Refusal = "{\"isSuccess\":false,\"errorCode\":\"STUB00\",\"message\":\"stand-in licence server: every licence call is refused\",\"data\":null}";
    private readonly HttpListener listener = new();
    private readonly string dataFolder;

    public StandInServer(int port, string dataFolder)
    {
        this.dataFolder = dataFolder;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            Respond(context);
        }
    }

    private void Respond(HttpListenerContext context)
    {
        using HttpListenerResponse response = context.Response;
        if (context.Request.HttpMethod != "GET")
        {
            response.ContentType = "application/json";
            response.OutputStream.Write(Encoding.UTF8.GetBytes(Refusal));
            return;
        }
        string path = Path.Combine(dataFolder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
        if (File.Exists(path))
        {
            response.OutputStream.Write(File.ReadAllBytes(path));
        }
        else
        {
            response.StatusCode = 404;
        }
    }

    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        using var server = new StandInServer(int.Parse(args[0]), args[1]);
        Console.WriteLine($"RenleRo stand-in server on http://127.0.0.1:{args[0]}/ serving {args[1]}; Ctrl+C stops it");
        Thread.Sleep(Timeout.Infinite);
    }
}
