using System.IO.Pipes;
using System.Text.Json;
using HostMgd.ApplicationServices;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>The pipe server: a line in, a result line out, each request run on the thread that started the bridge while it idles.</summary>
public sealed class PipeTests
{
    [Fact]
    public void AnswersEachLineOnTheStartingThread()
    {
        using var bridge = new Bridge();
        var name = Environment.GetEnvironmentVariable("NANOCAD_BRIDGE_PIPE")!;
        var answers = Task.Run(() =>
        {
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            pipe.Connect(10000);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            writer.WriteLine("""{"request_id":"a","operation":"get_document","arguments":{}}""");
            var first = reader.ReadLine();
            writer.WriteLine("not json");
            return (first, second: reader.ReadLine());
        });
        // The host's main loop: requests run only while it raises Idle.
        var stop = DateTime.UtcNow.AddSeconds(20);
        while (!answers.IsCompleted && DateTime.UtcNow < stop) { Application.RaiseIdle(); Thread.Sleep(5); }
        var (first, second) = answers.Result;
        var document = JsonDocument.Parse(first!).RootElement;
        Assert.Equal("a", document.GetProperty("request_id").GetString());
        Assert.Equal("model", document.GetProperty("data").GetProperty("active_space").GetString());
        Assert.Equal("INVALID_ARGUMENT", JsonDocument.Parse(second!).RootElement.GetProperty("error").GetProperty("code").GetString());
    }
}
