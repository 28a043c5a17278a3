// Stand-in for the VPN hub's HTTP API, for running SolleRia against this machine:
//   dotnet run --project stubs/HubApi -- --urls http://127.0.0.1:5080 --AppKey solleria-dev-key
var app = SolleRia.Windows.HubApi.HubApp.Build(args, out _);
app.Run();
