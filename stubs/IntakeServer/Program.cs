// Stand-ins for DALNOTIX's intake API and its S3 bucket, for trying the app here: not the real services.
// Usage: dotnet run --project stubs/IntakeServer -- [intake port, 5080]
using AutoIntake.Stubs;

var intakePort = args.Length > 0 ? int.Parse(args[0]) : 5080;
var intakes = Path.Combine(AppContext.BaseDirectory, "intakes");

var intake = IntakeApi.Start($"http://127.0.0.1:{intakePort}", intakes);
Console.WriteLine($"Intake API stand-in: {intake.Urls.First()} (intakes from {intakes})");
await intake.WaitForShutdownAsync();
