// Stand-in for the Cyvitro API server: see CyvitroApiStub.cs.
Cyvitro.Stubs.CyvitroApi.CyvitroApiStub.Build(args).Run();
