/*
 * Drives FileRepository, the process-wide queue of file requests between local files and the
 * server storage, together with its direct transfers and temp-folder helpers. Requests are added
 * to FileRepository.FileRequests and run by ProcessNext, called either by the FileRequestAdded
 * handler that AddProcessed attaches for one call or by the test itself. Each test uses its own
 * file IDs, so stored files from different tests do not collide.
 */
using JalreZa.Library.Common;
using Xunit;

namespace JalreZa.Library.Tests
{
    public class FileRepositoryTests
    {
        /// <summary>
        /// The file sizes below are chosen around this value so that files span one block, several
        /// blocks or part of a block.
        /// </summary>
        private const int BlockSize = 1024;

        private static string NewClientFile(int length)
        {
            var data = new byte[length];
            // Seeding Random with the length gives the same bytes for the same length on every
            // run.
            new Random(length).NextBytes(data);
            string fileName = FileRepository.GetRandomTempFileName();
            File.WriteAllBytes(fileName, data);
            return fileName;
        }

        /// <summary>
        /// Adds the request the way a program does: it processes the next request whenever one is added.
        /// </summary>
        private static FileRequest AddProcessed(int fileID, string fileName, FileRequestType type, List<(FileRequestStateType, bool)> changes = null)
        {
            // The handlers are attached only for the AddNew call and detached in finally, so
            // requests added later in other tests are not processed automatically.
            EventHandler process = (s, e) => FileRepository.ProcessNext();
            // Records each state change together with whether a file was processing at that
            // moment.
            EventHandler<FileRequestStateChangedEventArgs> changed = (s, e) => changes?.Add((e.State, FileRepository.IsFileProcessing));
            FileRepository.FileRequestAdded += process;
            FileRepository.FileRequestChanged += changed;
            try
            {
                return FileRepository.FileRequests.AddNew(fileID, fileName, type);
            }
            finally
            {
                FileRepository.FileRequestAdded -= process;
                FileRepository.FileRequestChanged -= changed;
            }
        }

        [Fact]
        public void QueuedUploadDownloadAndDeleteGoThroughTheServerStorageBlockByBlock()
        {
            string source = NewClientFile(2 * BlockSize + 300);
            string target = FileRepository.GetRandomTempFileName();
            var changes = new List<(FileRequestStateType, bool)>();

            FileRequest upload = AddProcessed(101, source, FileRequestType.Upload, changes);
            FileRequest download = AddProcessed(101, target, FileRequestType.Download);

            // Only the upload was tracked: it went to Processing while IsFileProcessing was true,
            // then to Done with it false, which also shows that AddNew returned after processing
            // ended.
            Assert.Equal(new[] { (FileRequestStateType.Processing, true), (FileRequestStateType.Done, false) }, changes);
            Assert.Equal(FileRequestStateType.Done, upload.State);
            Assert.Equal(FileRequestStateType.Done, download.State);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            // DirectDownloadFile reads the stored file straight into memory, confirming what the
            // queued download wrote.
            Assert.Equal(File.ReadAllBytes(source), FileRepository.DirectDownloadFile(101));

            // A delete needs no local file name, so an empty string is passed.
            FileRequest delete = AddProcessed(101, string.Empty, FileRequestType.Delete);
            Assert.Equal(FileRequestStateType.Done, delete.State);
            Assert.Throws<FileNotFoundException>(() => FileRepository.DirectDownloadFile(101));
        }

        [Fact]
        public void PendingRequestCanBeCancelledAndRestarted()
        {
            string source = NewClientFile(10);
            FileRequest request = FileRepository.FileRequests.AddNew(102, source, FileRequestType.Upload);
            // Without the FileRequestAdded handler, the request just waits as pending.
            Assert.True(FileRepository.IsFilePending);

            FileRepository.CancelFileRequest(request);
            // ProcessNext passes over the cancelled request, leaving nothing pending.
            FileRepository.ProcessNext();
            Assert.Equal(FileRequestStateType.Cancel, request.State);
            Assert.False(FileRepository.IsFilePending);

            FileRepository.RestartFileRequest(request);
            Assert.Equal(FileRequestStateType.Pending, request.State);
            FileRepository.ProcessNext();
            Assert.Equal(FileRequestStateType.Done, request.State);
            Assert.Equal(File.ReadAllBytes(source), FileRepository.DirectDownloadFile(102));

            request = FileRepository.FileRequests.AddNew(110, source, FileRequestType.Upload);
            // Cancelling and restarting before any processing brings the request straight back to
            // Pending.
            FileRepository.CancelFileRequest(request);
            FileRepository.RestartFileRequest(request);
            Assert.Equal(FileRequestStateType.Pending, request.State);
            FileRepository.ProcessNext();
            Assert.Equal(FileRequestStateType.Done, request.State);
            Assert.Equal(File.ReadAllBytes(source), FileRepository.DirectDownloadFile(110));

            request = FileRepository.FileRequests.AddNew(111, source, FileRequestType.Upload);
            // A request removed from the list before ProcessNext is still expected to reach Done
            // when ProcessNext runs on another thread.
            FileRepository.FileRequests.Remove(request);
            Task.Run(FileRepository.ProcessNext).Wait();
            Assert.Equal(FileRequestStateType.Done, request.State);
        }
    
        [Fact]
        public async Task DirectTransferUploadsBytesAndFilesAndDownloadsIntoMemory()
        {
            // One byte past a block, so the last block holds a single byte.
            byte[] data = File.ReadAllBytes(NewClientFile(BlockSize + 1));
            FileRepository.DirectUploadFile(data, 103);
            Assert.Equal(data, FileRepository.DirectDownloadFile(103));

            // Only the first five bytes, a transfer smaller than one block.
            await FileRepository.DirectUploadFileAsync(data.Take(5).ToArray(), 104);
            Assert.Equal(data.Take(5).ToArray(), FileRepository.DirectDownloadFile(104));

            string source = NewClientFile(3 * BlockSize);
            FileRepository.DirectUploadFile(source, 105);
            await FileRepository.DirectUploadFileAsync(source, 106);
            Assert.Equal(File.ReadAllBytes(source), FileRepository.DirectDownloadFile(105));
            Assert.Equal(File.ReadAllBytes(source), FileRepository.DirectDownloadFile(106));
        }

        [Fact]
        public void UploadOfAWebAddressDownloadsItFirst()
        {
            using var server = new LocalHttpServer();
            // The page body is one block plus ten bytes; using its address as the file name makes
            // the upload fetch the page first.
            string address = server.Add("page.txt", new string('w', BlockSize + 10));

            FileRequest request = AddProcessed(107, address, FileRequestType.Upload);
            FileRepository.DirectUploadFile(address, 108);

            Assert.Equal(FileRequestStateType.Done, request.State);
            Assert.Equal(BlockSize + 10, FileRepository.DirectDownloadFile(107).Length);
            Assert.Equal(BlockSize + 10, FileRepository.DirectDownloadFile(108).Length);
        }

        [Fact]
        public void FailedRequestReportsTheErrorAndCanBeRestarted()
        {
            string target = FileRepository.GetRandomTempFileName();
            FileRequest request = AddProcessed(109, target, FileRequestType.Download);

            // ID 109 was never stored, so the download fails with FileNotFoundException, its
            // message is copied into StateNote and ErrorOccured is set.
            Assert.Equal(FileRequestStateType.Error, request.State);
            Assert.IsType<FileNotFoundException>(request.StateException);
            Assert.Equal(request.StateException.Message, request.StateNote);
            Assert.True(FileRepository.ErrorOccured);

            // Storing the file first lets the restarted request succeed and write those three
            // bytes to the target.
            FileRepository.DirectUploadFile(new byte[] { 1, 2, 3 }, 109);
            FileRepository.RestartFileRequest(request);
            FileRepository.ProcessNext();
            Assert.Equal(FileRequestStateType.Done, request.State);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
            Assert.Throws<ArgumentNullException>(() => FileRepository.RestartFileRequest(null));
        }

        [Fact]
        public void TemporaryPathsLieInOneFolderThatCanBeDeleted()
        {
            string tempPath = FileRepository.GetTempPath();
            Assert.Equal(tempPath, FileRepository.GetTempPath());
            // Random file names and random paths all lie inside the one temp folder, and random
            // paths are created as folders.
            Assert.Equal(tempPath, Path.GetDirectoryName(FileRepository.GetRandomTempFileName()));
            string randomPath = FileRepository.GetRandomTempPath();
            Assert.True(Directory.Exists(randomPath));
            Assert.Equal(tempPath, Path.GetDirectoryName(randomPath));

            // Removes the whole temp folder; TestProgram also calls this when the process exits.
            FileRepository.DeleteTempDirectory();
            Assert.False(Directory.Exists(tempPath));
        }
    }
}
