using Microsoft.Extensions.Hosting;
using SolnoRo.Svc;
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => { options.ServiceName = "SolnoRo.Svc"; });
builder.Services.AddHostedService<PipeServer>();
var host = builder.Build();
host.Run();
