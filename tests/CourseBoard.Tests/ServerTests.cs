/*
 * Checks BoardServer's HTTP rules against a fresh temporary data folder per test, which the
 * server's constructor creates. The Send helper drives every request through WebClient and turns
 * each reply into a status code plus the body text. The tests cover a save and read-back, refusal
 * of text that is not JSON, a failed write, and 404 for anything outside the served rules.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

// The board server's rules, through the real BoardServer on a temporary data folder.
public sealed class ServerTests : IDisposable {
    private readonly string folder = Path.Combine(Path.GetTempPath(), "board-" + Guid.NewGuid().ToString("N"));
    private readonly BoardServer server;

    public ServerTests() {
        server = new BoardServer(folder);
    }

    public void Dispose() {
        server.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// A null body means a GET through DownloadString, whatever method is passed; any successful
    /// reply, 204 included, is reported as 200.
    /// </summary>
    private int Send(string method, string path, string body, out string answer) {
        WebClient client = new WebClient { Encoding = System.Text.Encoding.UTF8 };
        string address = "http://127.0.0.1:" + server.Port + path;
        try {
            answer = body == null ? client.DownloadString(address) : client.UploadString(address, method, body);
            return 200;
        } catch (WebException error) when (error.Response != null) {
            answer = null;
            return (int)((HttpWebResponse)error.Response).StatusCode;
        }
    }

    [Fact]
    public void SavesTheBoardDataAndReadsItBack() {
        string answer;
        // No file exists yet, so the server answers with an empty object.
        Send("GET", "/api/board", null, out answer);
        Assert.Equal("{}", answer);
        string data = "{\"courses\":[{\"name\":\"高等数学\",\"day\":1,\"start\":1,\"end\":2}]}";
        Send("PUT", "/api/board", data, out answer);
        // The stored file matches the sent text character for character.
        Assert.Equal(data, File.ReadAllText(Path.Combine(folder, "board.json")));
        Send("GET", "/api/board", null, out answer);
        Assert.Equal(data, answer);
    }

    [Fact]
    public void RefusesTextThatIsNotJson() {
        string answer;
        // A valid save first gives the later refusals a file that they must leave unchanged.
        Send("PUT", "/api/board", "{\"pending\":[]}", out answer);
        Assert.Equal(400, Send("PUT", "/api/board", "{\"pending\": [", out answer));
        Assert.Equal(400, Send("PUT", "/api/board", "", out answer));
        Assert.Equal("{\"pending\":[]}", File.ReadAllText(Path.Combine(folder, "board.json")));
    }

    [Fact]
    public void SaysSoWhenTheFileCannotBeWritten() {
        string answer;
        // A folder in the file's place makes the write fail, which the server reports as 500.
        Directory.CreateDirectory(Path.Combine(folder, "board.json"));
        Assert.Equal(500, Send("PUT", "/api/board", "{}", out answer));
    }

    [Theory]
    [InlineData("GET", "/missing.js")]
    [InlineData("GET", "/..%2FCourseBoard.exe")]
    [InlineData("POST", "/api/board")]
    public void AnswersNotFoundOutsideItsRules(string method, string path) {
        string answer;
        // GET sends no body; the other methods send an empty object.
        Assert.Equal(404, Send(method, path, method == "GET" ? null : "{}", out answer));
    }
}
