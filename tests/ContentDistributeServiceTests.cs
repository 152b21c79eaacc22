/*
 * Runs ContentDistributeService against a local GarmetiaServer seeded with one job. It reads job
 * 7, saves a new state, message and result, then reads the job again to see the change. It also
 * checks that an unknown job id does not return code 200.
 */
using Newtonsoft.Json.Linq;
using Sphecidae.Core.Conf;
using Sphecidae.Core.Service;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class ContentDistributeServiceTests
{
    [Fact]
    public void GetsSavesAndMissesJobsOnTheServer()
    {
        // Port 0 lets the system pick a free port, and the listener is stopped at once so the
        // server can bind that same port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        JArray jobs = JArray.Parse("[{jobId:'7', state:0, isCancel:0, webAccountId:'w1', stoken:'[]', setting:'{}', routines:'[]'}]");
        using HttpListener server = GarmetiaServer.Program.Start($"http://127.0.0.1:{port}/", jobs);
        GlobalConf.garmetiaServiceUrl = $"http://127.0.0.1:{port}";

        var job = ContentDistributeService.GetDistributeJob("7", "t");
        Assert.Equal(200, job.Code);
        Assert.Equal("w1", (string)job.Data["webAccountId"]);
        Assert.Equal(0, (int)job.Data["state"]);

        var saved = ContentDistributeService.SaveDistributeJob("7", "90", "done", new JObject { ["log"] = new JArray("ok") }, "t");
        Assert.Equal(200, saved.Code);
        job = ContentDistributeService.GetDistributeJob("7", "t");
        // The state was sent as the string "90" but reads back as the number 90.
        Assert.Equal(90, (int)job.Data["state"]);
        Assert.Equal("done", (string)job.Data["message"]);
        Assert.Equal("ok", (string)job.Data["result"]["log"][0]);

        Assert.NotEqual(200, ContentDistributeService.GetDistributeJob("8", "t").Code);
    }
}
