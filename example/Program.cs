// An example of a program that takes up JalreZa.Library: it gives its configuration (App.config),
// registers its services, processes file requests as they are added, then queues the upload of
// the file named on its command line and the download back, reports an exception and lists the
// stored reports of its application.
using JalreZa;
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Library.Common;
using JalreZa.Library.ExceptionReporting;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;
using JalreZa.Services;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <file to upload>");
    return 1;
}

Directory.CreateDirectory(ApplicationContext.ConfigurationManager.GetValue<string>("FileStorage[Location]"));
var persister = new NpgsqlPersister();
ServiceProvider.RegisterService<IFileStorage>(new FileSystemStorage());
ServiceProvider.RegisterService<IPersister>(persister);
ServiceProvider.RegisterService<ISerializationFormatter>(new MobileFormatter());
ServiceProvider.RegisterService<IExceptionPersister>(new DefaultExceptionPersister(new XmlExceptionReportFormatter(), persister));
FileRepository.FileRequestAdded += (sender, e) => FileRepository.ProcessNext();

const int serverFileID = 1;
string source = Path.GetFullPath(args[0]);
string copy = FileRepository.GetRandomTempFileName();
FileRequest upload = FileRepository.FileRequests.AddNew(serverFileID, source, FileRequestType.Upload);
FileRequest download = FileRepository.FileRequests.AddNew(serverFileID, copy, FileRequestType.Download);
FileRepository.FileRequests.AddNew(serverFileID, string.Empty, FileRequestType.Delete);
Console.WriteLine($"Upload of {source}: {upload.State} {upload.StateNote}");
Console.WriteLine($"Download back: {download.State} {download.StateNote}");
if (download.State == FileRequestStateType.Done)
    Console.WriteLine($"Round-tripped {new FileInfo(copy).Length} of {new FileInfo(source).Length} bytes.");
FileRepository.DeleteTempDirectory();

try
{
    throw new InvalidOperationException($"Example failure at {DateTime.Now:s}");
}
catch (Exception exception)
{
    new DirectExceptionReporter().Report(new ExceptionReport(exception));
}

foreach (ExceptionReportInfo info in await ExceptionReportInfoCollection.GetAsync("EXAMPLE", null, false))
    Console.WriteLine($"Report {info.IDExceptionReport}, {info.CreateTime:s}: {info.Message}");
return 0;
