// Stand-in for the member server, the licence server that AuthService asks. It listens on
// 127.0.0.1 at the port given on the command line, reads each licence request and refuses it in
// AuthEnvelope form. It always refuses: no switch, file or request makes it grant.
using System.Net;
using System.Text;
using System.Text.Json;

namespace MemberServer;

internal static class Program
{
    private static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("会员服务器替身已启动：" + listener.Prefixes.First());
        while (true)
        {
            var context = listener.GetContext();
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var machineCode = JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("machine_code").GetString() ?? "";
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                success = false,
                message = "设备 " + machineCode.Substring(0, Math.Min(8, machineCode.Length)) + " 未获得授权。",
                data = (object?)null
            });
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
