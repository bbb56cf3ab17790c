/*
 * Tests WebFileInfo and WebFile against a LocalHttpServer that serves each added path with a body
 * and, optionally, a content type and Content-Disposition header. The expected name is the
 * header's filename when one is sent, otherwise the path's last segment, and a path never added
 * should not exist.
 */
using JalreZa.Library.Common;
using Xunit;

namespace JalreZa.Library.Tests
{
    public class WebFileTests
    {
        [Fact]
        public void WebFileIsInspectedReadAndDownloaded()
        {
            using var server = new LocalHttpServer();
            // The header's filename differs from report.txt in the path, so Name and the dot-less
            // Extension must come from the header.
            var uri = new Uri(server.Add("files/report.txt", "hello web", "text/plain", "attachment; filename=\"quarterly.csv\""));

            var info = new WebFileInfo(uri);
            Assert.True(info.Exists);
            Assert.Equal("quarterly.csv", info.Name);
            Assert.Equal("csv", info.Extension);
            Assert.Equal("text/plain", info.ContentType);
            // 9 is the byte count of "hello web".
            Assert.Equal(9, info.Length);

            Assert.True(WebFile.Exists(uri));
            Assert.Equal("hello web"u8.ToArray(), WebFile.ReadAllBytes(uri));
            string fileName = FileRepository.GetRandomTempFileName();
            WebFile.DownloadFile(uri, fileName);
            Assert.Equal("hello web", File.ReadAllText(fileName));

            // Both filename and filename* carry the same value, so one name is expected whichever
            // is read.
            info = new WebFileInfo(new Uri(server.Add("files/summary", "x", "text/csv", "attachment; filename=summary.csv; filename*=UTF-8''summary.csv")));
            Assert.Equal("summary.csv", info.Name);
            Assert.Equal("csv", info.Extension);
        }

        [Fact]
        public void NameComesFromThePathWithoutContentDispositionAndMissingFileDoesNotExist()
        {
            using var server = new LocalHttpServer();
            Assert.Equal("data.bin", new WebFileInfo(new Uri(server.Add("dir/data.bin", "x"))).Name);

            // This path is never added.
            var missing = new Uri(server.BaseAddress + "missing.txt");
            Assert.False(new WebFileInfo(missing).Exists);
            Assert.False(WebFile.Exists(missing));
        }

        [Fact]
        public void OnlyHttpHttpsAndFtpAreSupported()
        {
            Assert.True(WebFile.IsUriSchemeSupported(new Uri("https://example.invalid/a")));
            Assert.True(WebFile.IsUriSchemeSupported(new Uri("ftp://example.invalid/a")));
            Assert.False(WebFile.IsUriSchemeSupported(new Uri("file:///tmp/a")));
            // An unsupported scheme should throw rather than be read.
            Assert.Throws<NotSupportedException>(() => WebFile.ReadAllBytes(new Uri("file:///tmp/a")));
        }
    }
}
