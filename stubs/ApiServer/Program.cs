// Stand-in for the EBD Ixvito REST server, which can't be had: started with
// `dotnet run --project stubs/ApiServer [-- --urls http://127.0.0.1:5080]`.
using ApiServer;

var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
var app = Servidor.Criar(url);
app.Run();
