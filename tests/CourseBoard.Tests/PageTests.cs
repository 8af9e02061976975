/*
 * Runs each page job in headless Chromium against a real BoardServer. Each test instance creates
 * its own temporary folder, seeds board.json there with courses, pending work, materials and
 * update details, then starts the server on it. Every theory case launches node with page.mjs, the
 * server's address and the job name, and passes only when that process exits with code 0. Dispose
 * stops the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The page's jobs in headless Chromium against the real BoardServer; page.mjs clicks and checks.
public sealed class PageTests : IDisposable {
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "board-" + Guid.NewGuid().ToString("N"));
    private readonly BoardServer server;

    /// <summary>
    /// The data is written with single quotes and every one is then turned into a double quote, so
    /// no text in it may contain an apostrophe; MONTH becomes the current year and month, making
    /// 'MONTH-20T23:59' the 20th of this month at 23:59.
    /// </summary>
    public PageTests() {
        Directory.CreateDirectory(folder);
        // Due dates fall in the current month, the one the calendar shows.
        File.WriteAllText(Path.Combine(folder, "board.json"), @"{'courses': [
            {'name': '高等数学', 'room': '文萃楼 201', 'teacher': '张老师', 'day': 1, 'start': 1, 'end': 2},
            {'name': '大学英语（听说）', 'room': '综合教学楼 A305', 'teacher': '李老师', 'day': 7, 'start': 13, 'end': 13},
            {'name': '程序设计基础', 'day': 3, 'start': 6, 'end': 8}],
          'pending': [
            {'course': '高等数学', 'title': '第三次作业', 'due': 'MONTH-20T23:59', 'detail': '习题 3.1', 'url': 'https://example.org/a/3'},
            {'course': '程序设计基础', 'title': '实验报告', 'due': 'MONTH-05T12:00'},
            {'course': '高等数学', 'title': '期中复习'}],
          'materials': [
            {'course': '高等数学', 'title': '第三章讲义', 'url': 'https://example.org/m/3'},
            {'course': '程序设计基础', 'title': '实验指导', 'url': 'https://example.org/m/9'},
            {'course': '高等数学', 'title': '第四章讲义', 'url': 'https://example.org/m/4'}],
          'update': {'version': '1.2.0', 'url': 'https://www.lanzoui.com/abc123', 'password': 'ab12'}}"
            .Replace('\'', '"').Replace("MONTH", DateTime.Now.ToString("yyyy-MM")));
        // Started only after the file exists, so the first GET already returns the seeded board.
        server = new BoardServer(folder);
    }

    public void Dispose() {
        server.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's compile-time path, so page.mjs is looked for
    /// beside it.
    /// </summary>
    private static string SourceFolder([CallerFilePath] string source = "") {
        return Path.GetDirectoryName(source);
    }

    [Theory]
    [InlineData("board")]
    [InlineData("failed-load")]
    [InlineData("views")]
    [InlineData("save")]
    [InlineData("update")]
    public void DoesTheJobInChromium(string job) {
        ProcessStartInfo start = new ProcessStartInfo("node", "page.mjs http://127.0.0.1:" + server.Port + "/ " + job) {
            WorkingDirectory = SourceFolder(),
            UseShellExecute = false,
            RedirectStandardError = true
        };
        using (Process node = Process.Start(start)) {
            // Standard error is read to the end before waiting, which keeps a full pipe from
            // blocking node while this thread waits.
            string errors = node.StandardError.ReadToEnd();
            node.WaitForExit();
            // On failure, whatever node wrote to standard error becomes the assertion message.
            Assert.True(node.ExitCode == 0, errors);
        }
    }
}
