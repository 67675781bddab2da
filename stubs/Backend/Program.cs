// Stand-in for the tracker backend: starts the in-memory server (BackendApp).
using Backend;

BackendApp.Build(args).Run();
