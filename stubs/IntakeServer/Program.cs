// Stand-ins for DALNOTIX's intake API and its S3 bucket, for trying the app here: not the real services.
// Usage: dotnet run --project stubs/IntakeServer -- [intake port, 5080] [S3 port, 5081] [data folder, s3-data]
using AutoIntake.Stubs;

var intakePort = args.Length > 0 ? int.Parse(args[0]) : 5080;
var s3Port = args.Length > 1 ? int.Parse(args[1]) : 5081;
var data = Path.GetFullPath(args.Length > 2 ? args[2] : "s3-data");
var intakes = Path.Combine(AppContext.BaseDirectory, "intakes");

var intake = IntakeApi.Start($"http://127.0.0.1:{intakePort}", intakes);
var s3 = S3StandIn.Start($"http://127.0.0.1:{s3Port}", data);
Console.WriteLine($"Intake API stand-in: {intake.Urls.First()} (intakes from {intakes})");
Console.WriteLine($"S3 stand-in: {s3.Urls.First()} (objects in {data})");
await intake.WaitForShutdownAsync();
