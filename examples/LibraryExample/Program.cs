// Example of the instrument library: connects to the instrument on the given serial port, prints
// its status, lists its files, downloads the first data file and processes it to CSV.
// Usage: dotnet run --project examples/LibraryExample -- <port> [folder for the download]
using System;
using System.IO;
using System.Linq;
using AlvaLix;
using L200XLibrary;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;

L200XConfigurationSettings.AutoSearch = false;
L200XConfigurationSettings.UserSetCom = args[0];
string folder = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();

IConnectionRepository connections = new ConnectionRepository();
connections.Add();
var connection = (SerialPortConnection)connections.Get();
connection.Initialize();
Console.WriteLine($"Connection on {connection.GetName()}: {connection.Status}");

var parser = new DataRecordParser();
L200XStatusModel status = new InstrumentStatusReader(new CommandSender(parser), parser).GetStatus(connection);
Console.WriteLine($"Serial number {status.SerialNumber}, firmware {status.FirmwareVersionDouble}, clock {status.CurrentTime}, supply {status.SupplyVoltage_volts} V");

SQComms.getFileNames(connection.Port, out var files, "");
foreach (var file in files)
{
    Console.WriteLine($"{file.Name,-14}{file.Size,10}  {file.Date}");
}

var dataFile = files.First(file => file.Name.EndsWith(".RBN", StringComparison.OrdinalIgnoreCase));
// Baud number 0 keeps 9600.
new YModem(connection.Port).GetFile(dataFile.Name, folder, 0, null);
connection.Close();

string path = Path.Combine(folder, dataFile.Name);
var processor = new RawFileProcessor(new RawBinaryFileReader(parser), new TextFileWriter(), new ScatterProcessor(), new DataRecordProcessor());
await processor.ProcessFile(new FileProcConfig
{
    SourceFilePath = path, OutputFilePathAndBaseName = Path.ChangeExtension(path, null), SphericalInversion = true,
    IrregularShapeInversion = true, EndingIndex = -1, DataRecordBufferLength = 20, PercentageComplete = new Progress<double>()
});
Console.WriteLine($"Processed {path} to {Path.ChangeExtension(path, null)}.csv, _rs.csv and .rtx");
