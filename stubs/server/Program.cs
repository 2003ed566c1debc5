// Stand-in for the TorveLia chat server: starts the in-memory server on the URLs given by --urls.
TorveLia.Stubs.Server.StandInServer.Create(args).Run();
