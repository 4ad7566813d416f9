// Stand-in for the maker's clip server (a small working replacement, not the real service).
// dotnet run --project stubs/ClipServer --urls http://127.0.0.1:5080 [--Data folder]
Telsavia.Stubs.ClipServer.ClipServerApp.Build(args).Run();
