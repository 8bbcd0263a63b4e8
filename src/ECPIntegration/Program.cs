using RENRILIO.CoreLib.Services.Interfaces;
using RENRILIO.CoreLib.Services.Repositories;
using RENRILIO.ECPIntegration.Migration;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
// MONGO_DB_CNNSTR names the RENRILIO store: its Records, and the MigrationLogs that Migrator keeps.
var repository = new RENRILIORecordsRepository(Environment.GetEnvironmentVariable("MONGO_DB_CNNSTR"));
builder.Services.AddSingleton(repository);
builder.Services.AddSingleton<IEMCWriter>(repository);
builder.Services.AddSingleton<IEMCReader>(repository);
// One Migrator for the service, so that /Migration/state shows the running migration.
builder.Services.AddSingleton<Migrator>();

var app = builder.Build();
app.MapControllers();
app.Run();

public partial class Program
{
}
