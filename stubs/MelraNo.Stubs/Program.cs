// Stand-in entry point: runs the in-memory stand-in of the cloud servers (default http://127.0.0.1:5000).
MelraNo.Stubs.StubServer.Build(args).Run();
